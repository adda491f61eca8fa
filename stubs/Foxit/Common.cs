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

        /// <summary>
        /// Always reports success, where Foxit's Initialize checks the licence it is given and can
        /// return an error code.
        /// </summary>
        public static ErrorCode Initialize()
        {
            IsInitialized = true;
            return ErrorCode.e_ErrSuccess;
        }
    }

    public class Font : IDisposable
    {
        public enum StandardID
        {
            e_StdIDHelvetica = 8
        }

        public Font(StandardID id) => Id = id;

        internal StandardID Id { get; }

        public void Dispose()
        {
        }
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

        /// <summary>
        /// Continue finishes at once and the rate of progress is fixed at 100, where Foxit's
        /// Progressive does its work in steps until it reports finished.
        /// </summary>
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
