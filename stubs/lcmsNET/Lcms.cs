// Stand-in for the lcmsNET package, which NuGet does not serve here: the members that WhiteTIFF
// and ColorConvertLcms call, passed on to Debian's Little CMS (liblcms2.so.2).
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace lcmsNET
{
    public static class Cms
    {
        // lcms2's pixel formats: colour space << 16 | swap << 10 | channels << 3 | bytes.
        public const uint TYPE_RGB_8 = (4 << 16) | (3 << 3) | 1;
        public const uint TYPE_BGR_8 = (4 << 16) | (1 << 10) | (3 << 3) | 1;
        public const uint TYPE_CMYK_8 = (6 << 16) | (4 << 3) | 1;
    }

    public enum Intent : uint
    {
        Perceptual = 0,
        RelativeColorimetric = 1,
        Saturation = 2,
        AbsoluteColorimetric = 3,
    }

    /// <summary>
    /// Only three of lcmsNET's flags are defined here, where lcmsNET's CmsFlags has many more; the
    /// two set ones carry lcms2's own bit values for no-optimize and black point compensation.
    /// </summary>
    [Flags]
    public enum CmsFlags : uint
    {
        None = 0,
        NoOptimize = 0x0100,
        BlackPointCompensation = 0x2000,
    }

    internal static class Native
    {
        private const string Lib = "liblcms2.so.2";

        [DllImport(Lib)] internal static extern IntPtr cmsOpenProfileFromFile(string fileName, string access);
        [DllImport(Lib)] internal static extern int cmsCloseProfile(IntPtr profile);
        [DllImport(Lib)] internal static extern IntPtr cmsCreateTransform(IntPtr input, uint inputFormat, IntPtr output, uint outputFormat, uint intent, uint flags);
        [DllImport(Lib)] internal static extern void cmsDoTransform(IntPtr transform, byte[] input, byte[] output, uint size);
        [DllImport(Lib)] internal static extern void cmsDeleteTransform(IntPtr transform);
    }

    public sealed class Profile : IDisposable
    {
        internal IntPtr Handle { get; private set; }

        private Profile(IntPtr handle) => Handle = handle;

        public static Profile Open(string path, string access)
        {
            IntPtr handle = Native.cmsOpenProfileFromFile(path, access);
            if (handle == IntPtr.Zero)
                throw new IOException($"Cannot open ICC profile '{path}'.");
            return new Profile(handle);
        }

        public void Dispose()
        {
            if (Handle != IntPtr.Zero) Native.cmsCloseProfile(Handle);
            Handle = IntPtr.Zero;
        }
    }

    public sealed class Transform : IDisposable
    {
        private IntPtr _handle;

        private Transform(IntPtr handle) => _handle = handle;

        public static Transform Create(Profile input, uint inputFormat, Profile output, uint outputFormat, Intent intent, CmsFlags flags)
        {
            IntPtr handle = Native.cmsCreateTransform(input.Handle, inputFormat, output.Handle, outputFormat, (uint)intent, (uint)flags);
            if (handle == IntPtr.Zero)
                throw new InvalidOperationException("Cannot create the colour transform.");
            return new Transform(handle);
        }

        public void DoTransform(byte[] input, byte[] output, int pixelCount) =>
            Native.cmsDoTransform(_handle, input, output, (uint)pixelCount);

        public void Dispose()
        {
            if (_handle != IntPtr.Zero) Native.cmsDeleteTransform(_handle);
            _handle = IntPtr.Zero;
        }
    }
}
