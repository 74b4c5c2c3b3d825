/*
 * Answers capacity questions for a line by comparing its LineUsage count with the per-PC cap from
 * LineManifest.
 */
using System;
using System.Linq;

namespace PeldeVo.Core
{
    public static class LineQuota
    {
        /// <summary>
        /// A line is full when its count is at or above the cap, for example 4 of 4. An empty ID or
        /// null manifest is never full, and null usage counts as zero.
        /// </summary>
        public static bool IsLineFull(string lineId, LineManifest manifest, LineUsage usage)
        {
            if (string.IsNullOrEmpty(lineId) || manifest == null)
                return false;

            int cap = manifest.GetPerPcCap(lineId);
            int current = usage != null ? usage.GetCount(lineId) : 0;
            return current >= cap;
        }

        public static int RemainingCapacity(string lineId, LineManifest manifest, LineUsage usage)
        {
            if (string.IsNullOrEmpty(lineId) || manifest == null)
                return ClientLimit.DefaultMaxClients;

            int cap = manifest.GetPerPcCap(lineId);
            int current = usage != null ? usage.GetCount(lineId) : 0;
            // Clamped at zero when usage is above the cap.
            return Math.Max(0, cap - current);
        }
    }
}
