using LanmeLio.Kit;

namespace LanmeLio.Extender
{
    /// <summary>Command-line switches.</summary>
    sealed class Options
    {
        /// <summary>Show generated activity so the program can be looked at without hours of demanding work.</summary>
        public bool Demo { get; set; }
        /// <summary>Keep previous settings and baselines somewhere else, for tests.</summary>
        public string DataDir { get; set; }
        /// <summary>Act as if a battery were present.</summary>
        public bool FakeBattery { get; set; }
        /// <summary>The page to show first.</summary>
        public string View { get; set; }

        public static Options Parse(string[] a)
        {
            return new Options
            {
                Demo = KitProgram.HasFlag(a, "--demo"),
                FakeBattery = KitProgram.HasFlag(a, "--fake-battery"),
                DataDir = KitProgram.Option(a, "--data-dir"),
                View = (KitProgram.Option(a, "--view") ?? "apps").ToLowerInvariant()
            };
        }
    }
}
