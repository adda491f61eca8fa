/*
 * Plain data holders: a RemovalZone wraps an OcrLine and a flag, a DescriptionZone pairs one with
 * a RectF, and a TaggedTextUpdate groups DescriptionZones under one Mcid.
 */
using System.Collections.Generic;
using CECommon.Structures;
using foxit.common.fxcrt;

namespace Brateria.Enterprise.Activities.Redaction.Engines
{
    internal sealed class RemovalZone
    {
        /// <summary>
        /// The null-forgiving initializer leaves this null until a caller assigns it, so reads
        /// before assignment return null despite the non-nullable type.
        /// </summary>
        public OcrLine Line { get; set; } = null!;

        public bool IsPreventZoneShrinking { get; set; }
    }

    internal sealed class DescriptionZone
    {
        public RemovalZone Zone { get; set; } = null!;

        public RectF Rect { get; set; }
    }

    internal sealed class TaggedTextUpdate
    {
        public int Mcid { get; set; }

        /// <summary>
        /// Get-only and created empty, so callers add to this list rather than replace it.
        /// </summary>
        public List<DescriptionZone> Zones { get; } = new List<DescriptionZone>();
    }
}
