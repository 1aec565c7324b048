Stand-in signature of the scout agent.
