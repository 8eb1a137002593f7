namespace Acquisition_Agent.DirectShow
{
    /// <summary>
    /// Filter graph states. 
    /// </summary>
    public enum DsGraphState
    {
        /// <summary>Graph not created</summary>
        NoGraph,
        
        /// <summary>The filter graph is stopped.</summary>
        Stopped,
        
        /// <summary>The filter graph is paused.</summary>
        Paused,
        
        /// <summary>The filter graph is running.</summary>
        Running
    }
}
