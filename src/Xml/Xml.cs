//PreAgentUpgradeImpl names this namespace and uses nothing in it yet.
namespace PreAgentUpgradeChecker.Xml
{
}
