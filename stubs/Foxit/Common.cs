// Stand-in for the Foxit PDF SDK (stubs/Foxit): the library, error codes, fonts and the small
// value types the zone description writer uses.
namespace foxit.common
{
    public enum ErrorCode
    {
        e_ErrSuccess,
        e_ErrFile,
        e_ErrFormat,
        e_ErrPassword,
        e_ErrNotLoaded
    }

    public enum Rotation
    {
        e_Rotation0,
        e_Rotation90,
        e_Rotation180,
        e_Rotation270,
        e_RotationUnknown
    }

    /// <summary>
    /// The library must be initialized before a document is opened. It takes no key.
    /// </summary>
    public static class Library
    {
        internal static bool IsInitialized { get; private set; }

        public static ErrorCode Initialize()
        {
            IsInitialized = true;
            return ErrorCode.e_ErrSuccess;
        }
    }

    public class Font
    {
        public enum StandardID
        {
            e_StdIDHelvetica = 8
        }

        /// <summary>
        /// Helvetica advance widths, in thousandths of the font size, for the codes 32 to 126.
        /// </summary>
        internal static readonly int[] HelveticaWidths =
        {
            278, 278, 355, 556, 556, 889, 667, 191, 333, 333, 389, 584, 278, 333, 278, 278,
            556, 556, 556, 556, 556, 556, 556, 556, 556, 556, 278, 278, 584, 584, 584, 556,
            1015, 667, 667, 722, 722, 667, 611, 778, 722, 278, 500, 667, 556, 833, 722, 778,
            667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 278, 278, 278, 469, 556,
            333, 556, 556, 500, 556, 556, 278, 556, 556, 222, 222, 500, 222, 833, 556, 556,
            556, 556, 333, 500, 278, 556, 500, 722, 500, 500, 500, 334, 260, 334, 584
        };

        public Font(StandardID id) => Id = id;

        internal StandardID Id { get; }

        internal static double HelveticaWidth(byte code) => code is >= 32 and <= 126 ? HelveticaWidths[code - 32] : 556;
    }

    public class WStringArray
    {
        private readonly List<string> _values = new();

        public void Add(string value) => _values.Add(value);

        public uint GetSize() => (uint)_values.Count;

        public string GetAt(uint index) => _values[(int)index];
    }

    public class Progressive : IDisposable
    {
        public enum State
        {
            e_Error,
            e_ToBeContinued,
            e_Finished
        }

        public int GetRateOfProgress() => 100;

        public State Continue() => State.e_Finished;

        public void Dispose()
        {
        }
    }
}

namespace foxit.common.fxcrt
{
    public class RectF
    {
        public float left;
        public float bottom;
        public float right;
        public float top;

        public RectF()
        {
        }

        public RectF(float left, float bottom, float right, float top)
        {
            this.left = left;
            this.bottom = bottom;
            this.right = right;
            this.top = top;
        }
    }

    public class Matrix2D
    {
        public float a, b, c, d, e, f;

        public Matrix2D(float a, float b, float c, float d, float e, float f)
        {
            this.a = a;
            this.b = b;
            this.c = c;
            this.d = d;
            this.e = e;
            this.f = f;
        }
    }
}
