namespace PreAgentUpgradeChecker.Xml
{
}
