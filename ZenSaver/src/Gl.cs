/*
 * Binds OpenGL for the renderer. GL 1.1 functions and the WGL calls are static DllImport entry
 * points in opengl32, and every later function is a public static delegate field that is filled in
 * at run time. Load walks those fields by reflection and asks wglGetProcAddress for each one. It
 * uses "gl" plus the field name, or the name in an Entry attribute, and wraps the pointer as a
 * delegate of the field's type. Proc does the same for one name on demand. Both need a current
 * context, so the caller must make a context current and call Load before using any delegate
 * field; until then the fields are null.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace ZenSaver {
    // OpenGL: the 1.1 entry points and WGL from opengl32, the rest through wglGetProcAddress
    internal static class Gl {
        /// <summary>
        /// Enum values passed as plain ints to the imports and delegates below; each must equal the
        /// GL value for its name, because nothing checks it.
        /// </summary>
        public const int TRIANGLES = 4, UNSIGNED_INT = 0x1405, FLOAT = 0x1406, DEPTH_TEST = 0x0B71, TEXTURE_2D = 0x0DE1,
            COLOR_BUFFER_BIT = 0x4000, DEPTH_BUFFER_BIT = 0x100, ARRAY_BUFFER = 0x8892, ELEMENT_ARRAY_BUFFER = 0x8893,
            STATIC_DRAW = 0x88E4, STREAM_DRAW = 0x88E0, VERTEX_SHADER = 0x8B31, FRAGMENT_SHADER = 0x8B30, COMPILE_STATUS = 0x8B81,
            LINK_STATUS = 0x8B82, FRAMEBUFFER = 0x8D40, RENDERBUFFER = 0x8D41, COLOR_ATTACHMENT0 = 0x8CE0, DEPTH_ATTACHMENT = 0x8D00,
            DEPTH_COMPONENT24 = 0x81A6, RGBA16F = 0x881A, RGBA = 0x1908, TEXTURE0 = 0x84C0, TEXTURE_MIN_FILTER = 0x2801,
            TEXTURE_MAG_FILTER = 0x2800, LINEAR = 0x2601, LINEAR_MIPMAP_LINEAR = 0x2703, TEXTURE_WRAP_S = 0x2802,
            TEXTURE_WRAP_T = 0x2803, CLAMP_TO_EDGE = 0x812F, DEPTH_COMPONENT = 0x1902;

        /// <summary>
        /// Context calls exported by opengl32 itself, so they can be bound by DllImport without any
        /// context existing.
        /// </summary>
        [DllImport("opengl32.dll")] public static extern IntPtr wglCreateContext(IntPtr dc);
        [DllImport("opengl32.dll")] public static extern bool wglMakeCurrent(IntPtr dc, IntPtr rc);
        [DllImport("opengl32.dll")] public static extern bool wglDeleteContext(IntPtr rc);
        /// <summary>
        /// Yields zero for a name the current context does not provide; Proc and Load both treat
        /// zero as missing and throw.
        /// </summary>
        [DllImport("opengl32.dll")] public static extern IntPtr wglGetProcAddress(string name);
        /// <summary>
        /// Core 1.1 functions, also exported directly; they act on whatever context is current on
        /// the calling thread.
        /// </summary>
        [DllImport("opengl32.dll")] public static extern void glViewport(int x, int y, int w, int h);
        [DllImport("opengl32.dll")] public static extern void glClearColor(float r, float g, float b, float a);
        [DllImport("opengl32.dll")] public static extern void glClear(int mask);
        [DllImport("opengl32.dll")] public static extern void glEnable(int cap);
        [DllImport("opengl32.dll")] public static extern void glDisable(int cap);
        [DllImport("opengl32.dll")] public static extern void glDrawArrays(int mode, int first, int count);
        /// <summary>
        /// out and ref on a single uint pass the address of one name, so n must stay 1 for these
        /// calls.
        /// </summary>
        [DllImport("opengl32.dll")] public static extern void glGenTextures(int n, out uint t);
        [DllImport("opengl32.dll")] public static extern void glDeleteTextures(int n, ref uint t);
        [DllImport("opengl32.dll")] public static extern void glBindTexture(int target, uint t);
        [DllImport("opengl32.dll")] public static extern void glTexParameteri(int target, int name, int v);
        [DllImport("opengl32.dll")] public static extern void glTexImage2D(int target, int level, int ifmt, int w, int h, int border, int fmt, int type, IntPtr data);
        /// <summary>
        /// The float array is marshalled as a pointer that the driver writes into; it must hold w *
        /// h times the component count of fmt.
        /// </summary>
        [DllImport("opengl32.dll")] public static extern void glReadPixels(int x, int y, int w, int h, int fmt, int type, float[] data);

        /// <summary>
        /// Signatures for entry points fetched at run time; each must match the native prototype,
        /// because Marshal.GetDelegateForFunctionPointer calls through whatever type it is given.
        /// </summary>
        public delegate IntPtr CreateContextAttribsD(IntPtr dc, IntPtr share, int[] attribs);
        public delegate uint CreateD(int type);
        public delegate uint CreateProgramD();
        /// <summary>
        /// A null len array tells GL to read each source string up to its terminating null.
        /// </summary>
        public delegate void ShaderSourceD(uint s, int n, string[] src, int[] len);
        public delegate void IdD(uint id);
        public delegate void Id2D(uint a, uint b);
        public delegate void GetivD(uint id, int name, out int v);
        /// <summary>
        /// The driver writes at most max bytes into log and reports the count actually written
        /// through len.
        /// </summary>
        public delegate void InfoLogD(uint id, int max, out int len, byte[] log);
        public delegate int UniformLocationD(uint prog, string name);
        public delegate void Uniform1fD(int loc, float v);
        public delegate void Uniform1iD(int loc, int v);
        public delegate void Uniform2fD(int loc, float a, float b);
        public delegate void Uniform3fD(int loc, float a, float b, float c);
        public delegate void UniformMatrix4fvD(int loc, int n, bool transpose, float[] m);
        public delegate void GenD(int n, out uint id);
        public delegate void BindD(int target, uint id);
        /// <summary>
        /// Two delegate types exist for glBufferData so float and int arrays can both be passed
        /// without unsafe code; size is in bytes.
        /// </summary>
        public delegate void BufferDataD(int target, IntPtr size, float[] data, int usage);
        public delegate void BufferDataIntD(int target, IntPtr size, int[] data, int usage);
        /// <summary>
        /// offset is a byte offset into the bound array buffer, carried as a pointer as in the C
        /// signature.
        /// </summary>
        public delegate void VertexAttribPointerD(uint idx, int size, int type, bool norm, int stride, IntPtr offset);
        public delegate void DivisorD(uint idx, uint div);
        public delegate void DrawElementsInstancedD(int mode, int count, int type, IntPtr idx, int n);
        public delegate void FramebufferTexture2DD(int target, int att, int textarget, uint tex, int level);
        public delegate void RenderbufferStorageD(int target, int fmt, int w, int h);
        public delegate void FramebufferRenderbufferD(int target, int att, int rbtarget, uint rb);
        public delegate void TargetD(int target);

        // each field is loaded from "gl" + its name
        public static CreateD CreateShader; public static CreateProgramD CreateProgram; public static ShaderSourceD ShaderSource;
        /// <summary>
        /// One delegate type serves every entry point that takes a single object name.
        /// </summary>
        public static IdD CompileShader, LinkProgram, UseProgram, BindVertexArray, EnableVertexAttribArray;
        public static Id2D AttachShader; public static GetivD GetShaderiv, GetProgramiv;
        public static InfoLogD GetShaderInfoLog, GetProgramInfoLog; public static UniformLocationD GetUniformLocation;
        public static Uniform1fD Uniform1f; public static Uniform1iD Uniform1i; public static Uniform2fD Uniform2f;
        public static Uniform3fD Uniform3f; public static UniformMatrix4fvD UniformMatrix4fv;
        /// <summary>
        /// Each Gen field fetches one name through out, so callers pass n = 1.
        /// </summary>
        public static GenD GenVertexArrays, GenBuffers, GenFramebuffers, GenRenderbuffers;
        public static BindD BindBuffer, BindFramebuffer, BindRenderbuffer;
        /// <summary>
        /// Entry overrides the name that is looked up, which lets two fields of different delegate
        /// types point at the same driver function.
        /// </summary>
        [Entry("glBufferData")] public static BufferDataD BufferData;
        [Entry("glBufferData")] public static BufferDataIntD BufferDataInt;
        public static VertexAttribPointerD VertexAttribPointer; public static DivisorD VertexAttribDivisor;
        public static DrawElementsInstancedD DrawElementsInstanced; public static FramebufferTexture2DD FramebufferTexture2D;
        public static RenderbufferStorageD RenderbufferStorage; public static FramebufferRenderbufferD FramebufferRenderbuffer;
        /// <summary>
        /// One signature serves both calls, since each takes a single enum.
        /// </summary>
        public static TargetD GenerateMipmap, ActiveTexture;

        /// <summary>
        /// Marks a delegate field whose driver name is not "gl" plus the field name; Load reads
        /// Name in place of that default.
        /// </summary>
        [AttributeUsage(AttributeTargets.Field)] internal class Entry : Attribute { public string Name; public Entry(string n) { Name = n; } }

        // a context-dependent entry point; throws when the driver lacks it
        public static T Proc<T>(string name) where T : class {
            // A zero pointer means the current context does not offer this name.
            IntPtr p = wglGetProcAddress(name);
            if (p == IntPtr.Zero) throw new EntryPointNotFoundException(name);
            // T must be a delegate type whose signature matches the native function.
            return Marshal.GetDelegateForFunctionPointer(p, typeof(T)) as T;
        }

        // loads every delegate field; needs a current context
        public static void Load() {
            // Only public static fields are scanned, so a delegate field made private or
            // instance-level would never be filled.
            foreach (FieldInfo f in typeof(Gl).GetFields(BindingFlags.Public | BindingFlags.Static)) {
                // The int constants and any other non-delegate fields are skipped.
                if (!typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                Entry e = (Entry)Attribute.GetCustomAttribute(f, typeof(Entry));
                // With no Entry attribute the field CreateShader looks up glCreateShader; with
                // one, the attribute's name is used as written.
                IntPtr p = wglGetProcAddress(e != null ? e.Name : "gl" + f.Name);
                // Loading stops at the first missing function: fields visited earlier keep their
                // new delegates and later ones stay unset.
                if (p == IntPtr.Zero) throw new EntryPointNotFoundException("gl" + f.Name);
                // The target is null because the fields are static.
                f.SetValue(null, Marshal.GetDelegateForFunctionPointer(p, f.FieldType));
            }
        }
    }
}
