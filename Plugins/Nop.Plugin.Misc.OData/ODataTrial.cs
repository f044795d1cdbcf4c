namespace Nop.Plugin.Misc.OData
{
    /// <summary>
    /// Holds a constant trial flag and a static Counter shared by the whole process.
    /// </summary>
    public static class ODataTrial
    {
        public const bool TrialVersion = true;
        public static int Counter { get; set; }
    }
}
