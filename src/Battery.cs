/*
 * Turns raw per-pack battery figures into a single reading. PackRaw holds one pack's values,
 * starting from unknown markers. BatteryMath.Combine filters each value through Capacity,
 * Remaining and Rate, sums what passes across packs, and writes the totals into a BatteryReading.
 * The reading's computed properties then derive draw, percent and health from those totals.
 * Combine leaves any field it cannot support unset, so it stays null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanmeLio.Extender
{
    internal sealed class PackRaw
    {
        public bool Relative { get; set; }
        public bool Charging { get; set; }
        public bool Discharging { get; set; }
        public bool Online { get; set; }
        public const long UnknownValue = 0xFFFFFFFFL;
        public long Design { get; set; }
        public long Full { get; set; }
        public long Remaining { get; set; }
        public long Voltage { get; set; }
        public long Rate { get; set; }
        public long Cycles { get; set; }

        /// <summary>
        /// Capacity and voltage fields start at UnknownValue and Rate at Int32.MinValue, both of
        /// which BatteryMath rejects, so a field never filled in adds nothing when packs are
        /// combined.
        /// </summary>
        public PackRaw()
        {
            Design = Full = Remaining = Voltage = UnknownValue;
            Rate = Int32.MinValue;
        }
    }

    internal sealed class BatteryReading
    {
        public bool Found { get; set; }
        /// <summary>
        /// OnBattery needs OnAc to be explicitly false, so a null OnAc counts as not on battery.
        /// </summary>
        public bool OnBattery { get { return Found && OnAc == false; } }
        public bool? OnAc { get; set; }
        public bool Charging { get; set; }
        public bool Saver { get; set; }
        public int Packs { get; set; }

        public double? WindowsPercent { get; set; }
        public long? RemainingMWh { get; set; }
        public long? FullMWh { get; set; }
        public long? DesignMWh { get; set; }
        public long? HealthFullMWh { get; set; }
        public long? RateMW { get; set; }
        public long? VoltageMV { get; set; }
        public int? Cycles { get; set; }
        public bool RelativeOnly { get; set; }

        // Drain is what is taken out of the pack; a discharging rate is reported
        // as negative, so only a negative rate on battery counts as draw.
        public double? DrawW
        {
            // For example, a RateMW of -12500 on battery gives 12.5 W, while a zero or positive
            // rate gives null.
            get { return OnBattery && RateMW.HasValue && RateMW.Value < 0 ? -RateMW.Value / 1000.0 : (double?)null; }
        }

        public double? Percent
        {
            get
            {
                // The Windows figure wins; otherwise remaining over full is used, clamped to
                // 0–100, so 30000 of 60000 mWh gives 50.
                if (WindowsPercent.HasValue) return WindowsPercent;
                if (RemainingMWh.HasValue && FullMWh.HasValue && FullMWh.Value > 0)
                    return Math.Max(0, Math.Min(100, RemainingMWh.Value * 100.0 / FullMWh.Value));
                return null;
            }
        }

        public double? HealthPercent
        {
            get
            {
                // Health is not clamped, so 55000 mWh full against a 50000 mWh design reads 110.
                if (DesignMWh.HasValue && HealthFullMWh.HasValue && DesignMWh.Value > 0)
                    return HealthFullMWh.Value * 100.0 / DesignMWh.Value;
                return null;
            }
        }
    }

    internal static class BatteryMath
    {
        // The magic "unknown" values and obviously out-of-range readings are rejected.
        private const long MaxCapacity = 1000000; // 1 kWh
        private const long MaxRate = 500000;      // 500 W

        public static long? Capacity(long raw)
        {
            // Zero is rejected as a capacity. Remaining below accepts zero because an empty pack
            // is a real reading.
            return raw > 0 && raw < MaxCapacity ? raw : (long?)null;
        }
        public static long? Remaining(long raw)
        {
            return raw >= 0 && raw < MaxCapacity ? raw : (long?)null;
        }
        public static long? Rate(long raw)
        {
            // These exact values are treated as unknown markers, including the constructor's
            // Int32.MinValue and PackRaw.UnknownValue.
            if (raw == -2147483648L || raw == 2147483648L || raw == 0xFFFFFFFFL || raw == -1) return null;
            if (Math.Abs(raw) >= MaxRate) return null;
            return raw;
        }

        public static void Combine(BatteryReading r, IList<PackRaw> packs)
        {
            if (packs.Count == 0) return;
            r.Found = true;
            r.Packs = packs.Count;
            r.RelativeOnly = packs.Any(p => p.Relative);
            // A pack's online flag can only set OnAc to true and never to false, and only when the
            // caller has not already set it.
            if (r.OnAc == null && packs.Any(p => p.Online)) r.OnAc = true;
            if (packs.Any(p => p.Charging)) r.Charging = true;

            // Cycles come from the single most-cycled pack and are not summed. Only values 1–9999
            // count, so a pack with an unknown count does not hide another's.
            PackRaw mostCycled = packs.Where(p => p.Cycles > 0 && p.Cycles < 10000).OrderByDescending(p => p.Cycles).FirstOrDefault();
            if (mostCycled != null) r.Cycles = (int)mostCycled.Cycles;

            // Voltage is taken from the first pack with an in-range value and is not averaged.
            PackRaw withVoltage = packs.FirstOrDefault(p => p.Voltage > 0 && p.Voltage < 100000);
            if (withVoltage != null) r.VoltageMV = withVoltage.Voltage;

            // If any pack reports only relative figures, capacities and rate stay unset for every
            // pack.
            if (r.RelativeOnly) return;

            long remaining = 0, full = 0, designSum = 0, fullForHealth = 0, rate = 0;
            int nRemaining = 0, nFull = 0, nHealth = 0, nRate = 0;
            bool anyDischarging = false;
            foreach (PackRaw p in packs)
            {
                long? rem = Remaining(p.Remaining), fl = Capacity(p.Full), des = Capacity(p.Design), rt = Rate(p.Rate);
                if (rem.HasValue) { remaining += rem.Value; nRemaining++; }
                if (fl.HasValue) { full += fl.Value; nFull++; }
                // Full and design capacity are summed only over packs that have both, so the
                // health ratio compares the same packs.
                if (fl.HasValue && des.HasValue)
                { fullForHealth += fl.Value; designSum += des.Value; nHealth++; }
                if (rt.HasValue) { rate += rt.Value; nRate++; }
                else if (p.Discharging) anyDischarging = true;
            }
            if (nRemaining > 0) r.RemainingMWh = remaining;
            if (nFull > 0) r.FullMWh = full;
            if (nHealth > 0) { r.DesignMWh = designSum; r.HealthFullMWh = fullForHealth; }
            // A discharging pack without a valid rate would make the sum understate the drain, so
            // in that case no rate is reported at all.
            if (nRate > 0 && !anyDischarging) r.RateMW = rate;
        }
    }
}
