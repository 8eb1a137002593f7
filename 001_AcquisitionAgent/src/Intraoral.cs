namespace Acquisition_Agent
{
    /// <summary>
    /// Intraoral camera device names, as listed by AgentBehavior.
    /// </summary>
    public static class Intraoral
    {
        public const string GenericIntraoralCamera = "GenericIntraoralCamera";
        public const string SoProActeon = "SoProActeon";
    }
}
