using System;
using System.Runtime.InteropServices;

namespace SelriDor.MonoGame;

/// <summary>
/// P/Invoke declarations for IOSurface.framework, OpenGL.framework CGL, and CoreFoundation.
/// Used by the IOSurfaceTexture and HeadlessMonoGameRendererGL classes.
/// </summary>
public static partial class IOSurfaceInterop
{
    // -- Framework paths --
    private const string IOSurfaceLib = "/System/Library/Frameworks/IOSurface.framework/IOSurface";
    private const string OpenGLLib = "/System/Library/Frameworks/OpenGL.framework/OpenGL";
    private const string CoreFoundationLib = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    // -- CGL pixel format attributes --
    public const int kCGLPFAOpenGLProfile = 99;
    public const int kCGLOGLPVersion_GL4_Core = 0x4100;
    public const int kCGLOGLPVersion_GL3_Core = 0x3200;
    public const int kCGLPFAColorSize = 8;
    public const int kCGLPFADepthSize = 12;
    public const int kCGLPFAStencilSize = 13;
    public const int kCGLPFAAccelerated = 73;
    public const int kCGLPFAAllowOfflineRenderers = 96;

    // -- CFNumberType --
    public const int kCFNumberSInt32Type = 3;
    public const int kCFNumberSInt64Type = 4;

    // -- OpenGL texture / format constants --
    public const uint GL_TEXTURE_RECTANGLE = 0x84F5;
    public const uint GL_RGBA = 0x1908;
    public const uint GL_BGRA = 0x80E1;
    public const uint GL_UNSIGNED_INT_8_8_8_8_REV = 0x8367;
    public const uint GL_FRAMEBUFFER = 0x8D40;
    public const uint GL_COLOR_ATTACHMENT0 = 0x8CE0;
    public const uint GL_FRAMEBUFFER_COMPLETE = 0x8CD5;
    public const uint GL_RENDERBUFFER = 0x8D41;
    public const uint GL_DEPTH24_STENCIL8 = 0x88F0;
    public const uint GL_DEPTH_STENCIL_ATTACHMENT = 0x821A;
    public const uint GL_TEXTURE_2D = 0x0DE1;
    public const uint GL_TEXTURE_MIN_FILTER = 0x2801;
    public const uint GL_TEXTURE_MAG_FILTER = 0x2800;
    public const uint GL_LINEAR = 0x2601;
    public const uint GL_NEAREST = 0x2600;

    // -- Pixel format descriptor (FourCC 'BGRA') --
    public const int kPixelFormatBGRA = 0x42475241; // 'BGRA' FourCC

    // -- GL string / error / pack constants --
    public const uint GL_VERSION = 0x1F02;
    public const uint GL_RENDERER = 0x1F01;
    public const uint GL_PACK_ALIGNMENT = 0x0D05;
    public const uint GL_NO_ERROR = 0;

    // -- GL framebuffer query / diagnostics constants --
    public const uint GL_FRAMEBUFFER_BINDING = 0x8CA6;
    public const uint GL_READ_FRAMEBUFFER_BINDING = 0x8CAA;
    public const uint GL_READ_FRAMEBUFFER = 0x8CA8;
    public const uint GL_DRAW_FRAMEBUFFER = 0x8CA9;
    public const uint GL_DEPTH_TEST = 0x0B71;
    public const uint GL_COLOR_BUFFER_BIT = 0x00004000;
    public const uint GL_DEPTH_BUFFER_BIT = 0x00000100;
    public const uint GL_STENCIL_BUFFER_BIT = 0x00000400;

    // =================================================================
    // IOSurface.framework
    // =================================================================

    [LibraryImport(IOSurfaceLib)]
    public static partial IntPtr IOSurfaceCreate(IntPtr properties);

    [LibraryImport(IOSurfaceLib)]
    public static partial int IOSurfaceLock(IntPtr surface, uint options, out uint seed);

    [LibraryImport(IOSurfaceLib)]
    public static partial int IOSurfaceUnlock(IntPtr surface, uint options, out uint seed);

    [LibraryImport(IOSurfaceLib)]
    public static partial int IOSurfaceGetWidth(IntPtr surface);

    [LibraryImport(IOSurfaceLib)]
    public static partial int IOSurfaceGetHeight(IntPtr surface);

    [LibraryImport(IOSurfaceLib)]
    public static partial int IOSurfaceGetBytesPerRow(IntPtr surface);

    [LibraryImport(IOSurfaceLib)]
    public static partial IntPtr IOSurfaceGetBaseAddress(IntPtr surface);

    [LibraryImport(IOSurfaceLib)]
    public static partial uint IOSurfaceGetID(IntPtr surface);

    // Aligns a property value (bytes per row / total allocation size) up to
    // the surface's preferred boundary.
    [LibraryImport(IOSurfaceLib)]
    public static partial IntPtr IOSurfaceAlignProperty(IntPtr property, IntPtr value);

    // =================================================================
    // OpenGL.framework — CGL
    // =================================================================

    [LibraryImport(OpenGLLib)]
    public static partial IntPtr CGLGetCurrentContext();

    [LibraryImport(OpenGLLib)]
    public static partial int CGLSetCurrentContext(IntPtr ctx);

    [LibraryImport(OpenGLLib)]
    public static partial int CGLChoosePixelFormat(
        int[] attribs,
        out IntPtr pixelFormat,
        out int numPixelFormats);

    [LibraryImport(OpenGLLib)]
    public static partial int CGLCreateContext(
        IntPtr pixelFormat,
        IntPtr shareContext,
        out IntPtr ctx);

    [LibraryImport(OpenGLLib)]
    public static partial int CGLDestroyPixelFormat(IntPtr pixelFormat);

    [LibraryImport(OpenGLLib)]
    public static partial int CGLDestroyContext(IntPtr ctx);

    [LibraryImport(OpenGLLib)]
    public static partial int CGLLockContext(IntPtr ctx);

    [LibraryImport(OpenGLLib)]
    public static partial int CGLUnlockContext(IntPtr ctx);

    [LibraryImport(OpenGLLib)]
    public static partial int CGLTexImageIOSurface2D(
        IntPtr ctx,
        uint target,
        uint internalFormat,
        int width,
        int height,
        uint format,
        uint type,
        IntPtr ioSurface,
        uint plane);

    // =================================================================
    // CoreFoundation.framework — dictionary / number helpers
    // =================================================================

    [LibraryImport(CoreFoundationLib)]
    public static partial IntPtr CFDictionaryCreateMutable(
        IntPtr allocator,
        int capacity,
        IntPtr keyCallBacks,
        IntPtr valueCallBacks);

    [LibraryImport(CoreFoundationLib)]
    public static partial void CFDictionarySetValue(
        IntPtr dict,
        IntPtr key,
        IntPtr value);

    [LibraryImport(CoreFoundationLib)]
    public static partial IntPtr CFNumberCreate(
        IntPtr allocator,
        int theType,
        ref int value);

    [LibraryImport(CoreFoundationLib)]
    public static partial IntPtr CFNumberCreate(
        IntPtr allocator,
        int theType,
        ref long value);

    [LibraryImport(CoreFoundationLib)]
    public static partial void CFRelease(IntPtr cf);

    // Returns the retain count of a CoreFoundation object.
    [LibraryImport(CoreFoundationLib)]
    public static partial uint CFGetRetainCount(IntPtr cf);

    // =================================================================
    // IOSurface property key helpers (CFString constants)
    // =================================================================
    // These keys are CFString constants exported by IOSurface.framework.
    // We resolve them via dlsym rather than hard-coding the symbol values.

    [LibraryImport("libdl.dylib", StringMarshalling = StringMarshalling.Utf8)]
    private static partial IntPtr dlsym(IntPtr handle, string symbol);

    [LibraryImport("libdl.dylib", StringMarshalling = StringMarshalling.Utf8)]
    private static partial IntPtr dlopen(string path, int mode);

    /// <summary>
    /// Resolves an exported framework CFString constant by name, or, with
    /// <paramref name="readPointer"/> false, the address of an exported struct.
    /// </summary>
    public static IntPtr GetCFConstant(string framework, string symbol, bool readPointer = true)
    {
        // RTLD_LAZY = 1
        IntPtr handle = dlopen(framework, 1);
        if (handle == IntPtr.Zero)
            throw new DllNotFoundException($"Failed to load {framework}");

        IntPtr ptr = dlsym(handle, symbol);
        if (ptr == IntPtr.Zero)
            throw new EntryPointNotFoundException($"Symbol {symbol} not found in {framework}");

        // A CFString symbol is a pointer to the constant; a callback struct is used at its own address.
        return readPointer ? Marshal.ReadIntPtr(ptr) : ptr;
    }

    // IOSurface property keys
    public static IntPtr kIOSurfaceWidth => GetCFConstant(IOSurfaceLib, "kIOSurfaceWidth");
    public static IntPtr kIOSurfaceHeight => GetCFConstant(IOSurfaceLib, "kIOSurfaceHeight");
    public static IntPtr kIOSurfaceBytesPerElement => GetCFConstant(IOSurfaceLib, "kIOSurfaceBytesPerElement");
    public static IntPtr kIOSurfaceBytesPerRow => GetCFConstant(IOSurfaceLib, "kIOSurfaceBytesPerRow");
    public static IntPtr kIOSurfacePixelFormat => GetCFConstant(IOSurfaceLib, "kIOSurfacePixelFormat");
    public static IntPtr kIOSurfaceAllocSize => GetCFConstant(IOSurfaceLib, "kIOSurfaceAllocSize");

    // Framework dictionary callbacks (for CFDictionaryCreateMutable)
    public static IntPtr kCFTypeDictionaryKeyCallBacks =>
        GetCFConstant(CoreFoundationLib, "kCFTypeDictionaryKeyCallBacks", readPointer: false);

    public static IntPtr kCFTypeDictionaryValueCallBacks =>
        GetCFConstant(CoreFoundationLib, "kCFTypeDictionaryValueCallBacks", readPointer: false);

    // =================================================================
    // Convenience: Create an IOSurface with standard properties
    // =================================================================

    /// <summary>
    /// Creates an IOSurface with BGRA 32-bit pixel format.
    /// The returned surface must be released with CFRelease when done.
    /// </summary>
    public static IntPtr CreateIOSurface(int width, int height)
    {
        // Capacity 6 = one slot for each property set below.
        IntPtr dict = CFDictionaryCreateMutable(IntPtr.Zero, 6, kCFTypeDictionaryKeyCallBacks, kCFTypeDictionaryValueCallBacks);
        try
        {
            // Row length must respect the surface's preferred alignment and the
            // total allocation must cover the padded rows.
            int alignedBytesPerRow = (int)IOSurfaceAlignProperty(kIOSurfaceBytesPerRow, width * 4);
            int allocSize = (int)IOSurfaceAlignProperty(kIOSurfaceAllocSize, (nint)alignedBytesPerRow * height);

            SetDictInt32(dict, kIOSurfaceWidth, width);
            SetDictInt32(dict, kIOSurfaceHeight, height);
            SetDictInt32(dict, kIOSurfaceBytesPerElement, 4);
            SetDictInt32(dict, kIOSurfaceBytesPerRow, alignedBytesPerRow);
            SetDictInt32(dict, kIOSurfaceAllocSize, allocSize);
            SetDictInt32(dict, kIOSurfacePixelFormat, kPixelFormatBGRA);

            return IOSurfaceCreate(dict);
        }
        finally
        {
            CFRelease(dict);
        }
    }

    /// <summary>
    /// Creates a CFNumber from an int32 and sets it in a dictionary.
    /// </summary>
    private static void SetDictInt32(IntPtr dict, IntPtr key, int value)
    {
        IntPtr num = CFNumberCreate(IntPtr.Zero, kCFNumberSInt32Type, ref value);
        CFDictionarySetValue(dict, key, num);
        CFRelease(num);
    }

    // =================================================================
    // Helpers — create a hidden CGL context suitable for IOSurface work
    // =================================================================

    /// <summary>
    /// Creates a hidden, offscreen CGL context with the attributes needed
    /// for IOSurface texture work. Returns the raw CGL context pointer.
    ///
    /// The caller is responsible for:
    ///   1) destroying the context with <see cref="CGLDestroyContext"/>
    ///   2) NOT releasing the pixel format — this helper releases it internally.
    /// </summary>
    public static IntPtr CreateOffscreenCGLContext()
    {
        // Try GL 4.1 Core profile first
        int[] attribs = new int[]
        {
            kCGLPFAOpenGLProfile, kCGLOGLPVersion_GL4_Core,
            kCGLPFAColorSize, 32,
            kCGLPFADepthSize, 24,
            kCGLPFAStencilSize, 8,
            kCGLPFAAccelerated,
            kCGLPFAAllowOfflineRenderers,
            0 // terminator
        };

        int err = CGLChoosePixelFormat(attribs, out IntPtr pixelFormat, out int numFormats);
        if (err != 0 || numFormats == 0)
        {
            // Fall back to GL 3.2 Core
            attribs[1] = kCGLOGLPVersion_GL3_Core;
            err = CGLChoosePixelFormat(attribs, out pixelFormat, out numFormats);
            if (err != 0 || numFormats == 0)
                throw new InvalidOperationException(
                    $"CGLChoosePixelFormat failed: error {err}, numFormats={numFormats}");
        }

        err = CGLCreateContext(pixelFormat, IntPtr.Zero, out IntPtr ctx);
        // Release pixel format now that the context has been created from it.
        CGLDestroyPixelFormat(pixelFormat);

        if (err != 0)
            throw new InvalidOperationException($"CGLCreateContext failed: error {err}");

        return ctx;
    }

    // =================================================================
    // OpenGL.framework — GL core functions (FBO / renderbuffer / texture)
    // =================================================================

    [LibraryImport(OpenGLLib)]
    public static partial void glGenFramebuffers(int n, out uint framebuffers);

    [LibraryImport(OpenGLLib)]
    public static partial void glDeleteFramebuffers(int n, ref uint framebuffers);

    [LibraryImport(OpenGLLib)]
    public static partial void glBindFramebuffer(uint target, uint framebuffer);

    [LibraryImport(OpenGLLib)]
    public static partial void glFramebufferTexture2D(
        uint target, uint attachment, uint textarget, uint texture, int level);

    [LibraryImport(OpenGLLib)]
    public static partial uint glCheckFramebufferStatus(uint target);

    [LibraryImport(OpenGLLib)]
    public static partial void glGenTextures(int n, out uint textures);

    [LibraryImport(OpenGLLib)]
    public static partial void glDeleteTextures(int n, ref uint textures);

    [LibraryImport(OpenGLLib)]
    public static partial void glBindTexture(uint target, uint texture);

    [LibraryImport(OpenGLLib)]
    public static partial void glTexParameteri(uint target, uint pname, int param);

    [LibraryImport(OpenGLLib)]
    public static partial void glGenRenderbuffers(int n, out uint renderbuffers);

    [LibraryImport(OpenGLLib)]
    public static partial void glDeleteRenderbuffers(int n, ref uint renderbuffers);

    [LibraryImport(OpenGLLib)]
    public static partial void glBindRenderbuffer(uint target, uint renderbuffer);

    [LibraryImport(OpenGLLib)]
    public static partial void glRenderbufferStorage(uint target, uint internalformat, int width, int height);

    [LibraryImport(OpenGLLib)]
    public static partial void glFramebufferRenderbuffer(uint target, uint attachment,
        uint renderbuffertarget, uint renderbuffer);

    [LibraryImport(OpenGLLib)]
    public static partial void glFlush();

    [LibraryImport(OpenGLLib)]
    public static partial void glFinish();

    [LibraryImport(OpenGLLib)]
    public static partial void glCopyTexSubImage2D(uint target, int level, int xoffset, int yoffset,
        int x, int y, int width, int height);

    /// <summary>
    /// Returns a pointer to a constant ASCII OpenGL string (GL_VERSION or
    /// GL_RENDERER). The pointer is owned by the GL implementation, so it is
    /// returned as a raw nint and never freed by the caller.
    /// </summary>
    [LibraryImport(OpenGLLib)]
    public static partial nint glGetString(uint name);

    [LibraryImport(OpenGLLib)]
    public static partial uint glGetError();

    // Queries an integer state value such as GL_FRAMEBUFFER_BINDING.
    [LibraryImport(OpenGLLib)]
    public static partial void glGetIntegerv(uint pname, out int data);

    [LibraryImport(OpenGLLib)]
    public static partial void glBlitFramebuffer(
        int srcX0, int srcY0, int srcX1, int srcY1,
        int dstX0, int dstY0, int dstX1, int dstY1,
        uint mask, uint filter);

    [LibraryImport(OpenGLLib)]
    public static partial void glViewport(int x, int y, int width, int height);

    [LibraryImport(OpenGLLib)]
    public static partial void glClearColor(float r, float g, float b, float a);

    [LibraryImport(OpenGLLib)]
    public static partial void glClear(uint mask);

    [LibraryImport(OpenGLLib)]
    public static partial void glEnable(uint cap);

    [LibraryImport(OpenGLLib)]
    public static partial void glDisable(uint cap);

    /// <summary>
    /// Reads pixels from the currently bound framebuffer into
    /// <paramref name="pixels"/>, using the row stride set via
    /// <see cref="glPixelStorei"/>.
    /// </summary>
    [LibraryImport(OpenGLLib)]
    public static partial void glReadPixels(int x, int y, int width, int height,
        uint format, uint type, byte[] pixels);

    [LibraryImport(OpenGLLib)]
    public static partial void glPixelStorei(uint pname, int param);
}
