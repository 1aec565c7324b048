// Stand-in for the vendor's VirtualInfrastructure library: the global trace log,
// the Map collection and the namespaces the checker names. Each trace goes to standard error.
using System;
using System.Collections.Generic;

namespace VirtualInfrastructure.Utils
{
   /// <summary>
   /// Trace log: writes each line to standard error.
   /// </summary>
   public class Log
   {
      public enum TraceType { INFO, ERROR }

      public void Trace(string message)
      {
         Trace(message, TraceType.INFO);
      }

      public void Trace(string message, TraceType type)
      {
         Console.Error.WriteLine(type + ": " + message);
      }

      public void Trace(string message, Exception e)
      {
         Trace(message + " " + e.Message, TraceType.ERROR);
      }
   }

   /// <summary>
   /// The log every class traces to.
   /// </summary>
   public static class Global
   {
      public static readonly Log Log = new Log();
   }

   /// <summary>
   /// A dictionary under the library's name.
   /// </summary>
   public class Map<K, V> : Dictionary<K, V>
   {
   }
}

//The checker names these namespaces and uses nothing in them; a namespace is only seen
//from another assembly through a type in it.
namespace VirtualInfrastructure.Utils.Cmd
{
   internal static class Namespace
   {
   }
}

namespace VirtualInfrastructure.Specs
{
   internal static class Namespace
   {
   }
}
