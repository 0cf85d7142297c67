/*
 * Owns one OpenGL 3.3 core context on a window and draws each frame in three passes. The
 * constructor sets a pixel format and reaches the core context through a temporary legacy one. It
 * then loads the GL delegates, compiles three shader programs and uploads one mesh per kind, all
 * while that context is current. Frame asks Choreo for poses, palette and beat. It draws a
 * full-screen sky triangle and the instanced objects into an offscreen half-float target, then
 * runs a post pass from that target's mip chain to the window and swaps. Dispose releases the
 * context and the device context.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace ZenSaver {
    // the GL context on a window and one frame: sky, objects by kind into the HDR target, post pass
    internal class Renderer : IDisposable {
        const int INST = 20;                 // floats per instance: the model matrix's 4 columns, then i4
        readonly IntPtr hwnd, dc, rc;
        readonly Settings st;
        readonly Choreo choreo;
        /// <summary>
        /// emptyVao carries no attributes and backs both three-vertex full-screen draws; instVbo is
        /// the one instance buffer that every kind's VAO reads, refilled per kind in Frame.
        /// </summary>
        readonly uint bgProg, objProg, postProg, emptyVao, instVbo;
        readonly Mesh[] meshes = new Mesh[Choreo.KINDS];
        /// <summary>
        /// Fbo stays 0 until the first Target call, which is how Target knows to create the
        /// framebuffer and renderbuffer names.
        /// </summary>
        internal uint Fbo, hdrTex, depthRb;
        /// <summary>
        /// The current target size; both start at 0, so the first Frame always allocates.
        /// </summary>
        int fw, fh;
        /// <summary>
        /// Grows to the largest instance count seen and is never shrunk.
        /// </summary>
        float[] inst = new float[0];

        public Renderer(IntPtr hwnd, Settings st) {
            this.hwnd = hwnd; this.st = st;
            dc = Win.GetDC(hwnd);
            Win.PFD pfd = new Win.PFD();
            pfd.nSize = (ushort)Marshal.SizeOf(typeof(Win.PFD)); pfd.nVersion = 1;
            pfd.dwFlags = 0x4 | 0x20 | 0x1;  // draw to window, OpenGL, double-buffered
            pfd.cColorBits = 32; pfd.cDepthBits = 24; pfd.cStencilBits = 8;
            // ChoosePixelFormat returns 0 when no format comes close to the request.
            int f = Win.ChoosePixelFormat(dc, ref pfd);
            if (f == 0 || !Win.SetPixelFormat(dc, f, ref pfd)) throw new InvalidOperationException("no pixel format");
            // a legacy context gives wglCreateContextAttribsARB, which gives the 3.3 core context
            IntPtr legacy = Gl.wglCreateContext(dc);
            // wglGetProcAddress works only with a current context, so the legacy one is bound
            // before the extension is requested.
            Gl.wglMakeCurrent(dc, legacy);
            var create = Gl.Proc<Gl.CreateContextAttribsD>("wglCreateContextAttribsARB");
            // The attribute list is key-value pairs ended by 0; the zero share handle means no
            // objects are shared with another context.
            rc = create(dc, IntPtr.Zero, new[] { 0x2091, 3, 0x2092, 3, 0x9126, 1, 0 });
            if (rc == IntPtr.Zero) throw new InvalidOperationException("no OpenGL 3.3 core context");
            Gl.wglMakeCurrent(dc, rc);
            // The legacy context is deleted only after the new one is current, and Load runs after
            // that, so every delegate comes from the core context.
            Gl.wglDeleteContext(legacy);
            Gl.Load();
            bgProg = Program(Shaders.BgVS, Shaders.BgFS);
            objProg = Program(Shaders.ObjVS, Shaders.ObjFS);
            // The post pass reuses the sky's vertex shader, since both passes draw the same
            // three-vertex triangle from emptyVao.
            postProg = Program(Shaders.BgVS, Shaders.PostFS);
            Gl.GenVertexArrays(1, out emptyVao);
            Gl.GenBuffers(1, out instVbo);
            Win.RECT r; Win.GetClientRect(hwnd, out r);
            // Sets the starting aspect from the client rectangle, with each side at least 1 so the
            // division is never by zero; Frame resets it every frame.
            choreo = new Choreo(Math.Max(1, r.R - r.L) / (float)Math.Max(1, r.B - r.T), st);
            // Meshes need choreo.KindSize, so they can only be uploaded after choreo exists.
            for (int k = 0; k < Choreo.KINDS; k++) meshes[k] = Upload(k);
        }

        static uint Shader(int type, string src) {
            uint s = Gl.CreateShader(type);
            Gl.ShaderSource(s, 1, new[] { src }, null);
            Gl.CompileShader(s);
            int ok; Gl.GetShaderiv(s, Gl.COMPILE_STATUS, out ok);
            // A compile error becomes an exception that carries the driver's log, cut at 4096
            // bytes.
            if (ok == 0) { byte[] log = new byte[4096]; int n; Gl.GetShaderInfoLog(s, log.Length, out n, log); throw new InvalidOperationException(Encoding.ASCII.GetString(log, 0, n)); }
            return s;
        }

        static uint Program(string vs, string fs) {
            uint p = Gl.CreateProgram();
            Gl.AttachShader(p, Shader(Gl.VERTEX_SHADER, vs));
            Gl.AttachShader(p, Shader(Gl.FRAGMENT_SHADER, fs));
            Gl.LinkProgram(p);
            int ok; Gl.GetProgramiv(p, Gl.LINK_STATUS, out ok);
            // A link error is reported the same way, with the program's log.
            if (ok == 0) { byte[] log = new byte[4096]; int n; Gl.GetProgramInfoLog(p, log.Length, out n, log); throw new InvalidOperationException(Encoding.ASCII.GetString(log, 0, n)); }
            return p;
        }

        // a kind's mesh in a VAO: attributes 0-3 per vertex, 4-8 per instance from the shared buffer
        Mesh Upload(int kind) {
            int[] idx; float extent;
            float[] v = Shapes.Build(kind, out idx, out extent);
            // Norm maps the mesh's farthest vertex onto the kind's size; for example, extent 1.2
            // with a kind size of 0.6 gives Norm 0.5.
            Mesh m = new Mesh { Verts = idx.Length, Norm = choreo.KindSize(kind) / extent };
            Gl.GenVertexArrays(1, out m.Vao); Gl.BindVertexArray(m.Vao);
            Gl.GenBuffers(1, out m.Vbo); Gl.BindBuffer(Gl.ARRAY_BUFFER, m.Vbo);
            // Sizes are in bytes, four per float.
            Gl.BufferData(Gl.ARRAY_BUFFER, new IntPtr(v.Length * 4), v, Gl.STATIC_DRAW);
            // The per-vertex layout inside Shapes.STRIDE floats is position 3, normal 3, aux 3 and
            // material 1, at byte offsets 0, 12, 24 and 36.
            int[] size = { 3, 3, 3, 1 }; int off = 0;
            for (uint a = 0; a < 4; a++) {
                Gl.VertexAttribPointer(a, size[a], Gl.FLOAT, false, Shapes.STRIDE * 4, new IntPtr(off * 4));
                Gl.EnableVertexAttribArray(a); off += size[a];
            }
            // Binding the element buffer while this VAO is bound stores it in the VAO, so each
            // draw needs only the VAO.
            Gl.GenBuffers(1, out m.Ibo); Gl.BindBuffer(Gl.ELEMENT_ARRAY_BUFFER, m.Ibo);
            Gl.BufferDataInt(Gl.ELEMENT_ARRAY_BUFFER, new IntPtr(idx.Length * 4), idx, Gl.STATIC_DRAW);
            // Binding instVbo before the instance pointers ties attributes 4 to 8 to it inside
            // this VAO; the tie holds while Frame replaces the buffer's contents.
            Gl.BindBuffer(Gl.ARRAY_BUFFER, instVbo);
            for (uint a = 4; a < 9; a++) {
                // Five vec4 attributes sit 16 bytes apart in each 80-byte record: the four matrix
                // columns, then the extra vec4.
                Gl.VertexAttribPointer(a, 4, Gl.FLOAT, false, INST * 4, new IntPtr((a - 4) * 16));
                // Divisor 1 advances these attributes once per instance instead of once per
                // vertex.
                Gl.EnableVertexAttribArray(a); Gl.VertexAttribDivisor(a, 1);
            }
            // Unbinding keeps later buffer binds from altering this VAO.
            Gl.BindVertexArray(0);
            return m;
        }

        // the floating-point scene target with a full mip chain, and its depth
        void Target(int w, int h) {
            // Allocation happens only when the size changes; the framebuffer and renderbuffer
            // names are kept and only their storage is replaced.
            if (w == fw && h == fh) return;
            fw = w; fh = h;
            if (Fbo == 0) { Gl.GenFramebuffers(1, out Fbo); Gl.GenRenderbuffers(1, out depthRb); }
            else Gl.glDeleteTextures(1, ref hdrTex);
            Gl.glGenTextures(1, out hdrTex);
            Gl.glBindTexture(Gl.TEXTURE_2D, hdrTex);
            // Half-float RGBA with no initial data keeps values above 1 for the post pass.
            Gl.glTexImage2D(Gl.TEXTURE_2D, 0, Gl.RGBA16F, w, h, 0, Gl.RGBA, Gl.FLOAT, IntPtr.Zero);
            Gl.glTexParameteri(Gl.TEXTURE_2D, Gl.TEXTURE_MIN_FILTER, Gl.LINEAR_MIPMAP_LINEAR);
            Gl.glTexParameteri(Gl.TEXTURE_2D, Gl.TEXTURE_MAG_FILTER, Gl.LINEAR);
            Gl.glTexParameteri(Gl.TEXTURE_2D, Gl.TEXTURE_WRAP_S, Gl.CLAMP_TO_EDGE);
            Gl.glTexParameteri(Gl.TEXTURE_2D, Gl.TEXTURE_WRAP_T, Gl.CLAMP_TO_EDGE);
            // Allocates the mip levels so the texture is complete under LINEAR_MIPMAP_LINEAR;
            // Frame regenerates their contents every frame.
            Gl.GenerateMipmap(Gl.TEXTURE_2D);
            Gl.BindRenderbuffer(Gl.RENDERBUFFER, depthRb);
            Gl.RenderbufferStorage(Gl.RENDERBUFFER, Gl.DEPTH_COMPONENT24, w, h);
            Gl.BindFramebuffer(Gl.FRAMEBUFFER, Fbo);
            Gl.FramebufferTexture2D(Gl.FRAMEBUFFER, Gl.COLOR_ATTACHMENT0, Gl.TEXTURE_2D, hdrTex, 0);
            Gl.FramebufferRenderbuffer(Gl.FRAMEBUFFER, Gl.DEPTH_ATTACHMENT, Gl.RENDERBUFFER, depthRb);
        }

        /// <summary>
        /// Looks the location up by name on every call; an unknown name gives -1, and GL ignores
        /// uniform writes to -1.
        /// </summary>
        int U(uint p, string name) { return Gl.GetUniformLocation(p, name); }

        /// <summary>
        /// pal packs three RGB colours into nine floats, which are sent as c0, c1 and c2.
        /// </summary>
        void Palette(uint p, float[] pal) {
            Gl.Uniform3f(U(p, "c0"), pal[0], pal[1], pal[2]);
            Gl.Uniform3f(U(p, "c1"), pal[3], pal[4], pal[5]);
            Gl.Uniform3f(U(p, "c2"), pal[6], pal[7], pal[8]);
        }

        // one frame at time t (seconds) into a w x h window, then shown
        public void Frame(double t, int w, int h) {
            // A minimised or zero-size window draws nothing and keeps the last frame shown.
            if (w <= 0 || h <= 0) return;
            // GL calls act on the thread's current context, so it is bound again before every
            // frame.
            Gl.wglMakeCurrent(dc, rc);
            choreo.Aspect = w / (float)h;
            Pose[] poses; float swoop;
            // Only the first n poses are used; swoop later feeds the post pass's saturation and
            // bloom.
            int n = choreo.Evaluate(t, out poses, out swoop);
            float[] pal = choreo.Palette(t);
            float T = (float)t, kick = Choreo.Beat(T);
            Target(w, h);
            Gl.BindFramebuffer(Gl.FRAMEBUFFER, Fbo);
            Gl.glViewport(0, 0, w, h);
            Gl.glClear(Gl.COLOR_BUFFER_BIT | Gl.DEPTH_BUFFER_BIT);
            // the sky
            Gl.glDisable(Gl.DEPTH_TEST);
            Gl.UseProgram(bgProg);
            Gl.Uniform2f(U(bgProg, "res"), w, h); Gl.Uniform2f(U(bgProg, "off"), 0, 0);
            Gl.Uniform1f(U(bgProg, "T"), T); Palette(bgProg, pal);
            Gl.BindVertexArray(emptyVao);
            Gl.glDrawArrays(Gl.TRIANGLES, 0, 3);
            // the objects, one instanced draw per kind
            Gl.glEnable(Gl.DEPTH_TEST);
            Gl.UseProgram(objProg);
            // A column-major translation by -CAM_D along z, which places the camera CAM_D in front
            // of the origin, looking down -z.
            Gl.UniformMatrix4fv(U(objProg, "view"), 1, false, new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, -Choreo.CAM_D, 1 });
            // A 70-degree vertical field of view with near plane 0.1 and far plane 30.
            Gl.UniformMatrix4fv(U(objProg, "proj"), 1, false, Perspective(70f, w / (float)h, 0.1f, 30f));
            Gl.Uniform1f(U(objProg, "T"), T); Gl.Uniform1f(U(objProg, "kick"), kick);
            Gl.Uniform1f(U(objProg, "camD"), Choreo.CAM_D); Palette(objProg, pal);
            // The array is sized for n instances, the case where every pose belongs to one kind.
            if (inst.Length < n * INST) inst = new float[n * INST];
            for (int k = 0; k < Choreo.KINDS; k++) {
                int c = 0;
                for (int i = 0; i < n; i++)
                    if (choreo.Kind[i] == k && poses[i].S > 0) Instance(poses[i], i, c++);
                // A kind with no visible instance issues no upload and no draw.
                if (c == 0) continue;
                Gl.BindBuffer(Gl.ARRAY_BUFFER, instVbo);
                // Only c instances' worth of inst is uploaded; STREAM_DRAW fits a buffer that is
                // refilled for each kind every frame.
                Gl.BufferData(Gl.ARRAY_BUFFER, new IntPtr(c * INST * 4), inst, Gl.STREAM_DRAW);
                Gl.Uniform1f(U(objProg, "norm"), meshes[k].Norm); Gl.Uniform1i(U(objProg, "kind"), k);
                Gl.BindVertexArray(meshes[k].Vao);
                // The draw reads instances 0 to c-1 of instVbo, which the next kind overwrites, so
                // each upload must stay directly before its draw.
                Gl.DrawElementsInstanced(Gl.TRIANGLES, meshes[k].Verts, Gl.UNSIGNED_INT, IntPtr.Zero, c);
            }
            // the post pass to the window, reading the scene's mip chain for bloom
            Gl.glDisable(Gl.DEPTH_TEST);
            Gl.glBindTexture(Gl.TEXTURE_2D, hdrTex);
            // Rebuilds the mip levels from the finished scene before they are sampled; without
            // this the bloom would read stale levels.
            Gl.GenerateMipmap(Gl.TEXTURE_2D);
            // Framebuffer 0 sends the post pass to the window's back buffer.
            Gl.BindFramebuffer(Gl.FRAMEBUFFER, 0);
            Gl.glViewport(0, 0, w, h);
            Gl.UseProgram(postProg);
            // hdrTex stays bound to unit 0, which the hdr sampler is set to read.
            Gl.ActiveTexture(Gl.TEXTURE0);
            Gl.Uniform1i(U(postProg, "hdr"), 0);
            Gl.Uniform2f(U(postProg, "outRes"), w, h);
            Gl.Uniform1i(U(postProg, "sdr"), st.Sdr ? 1 : 0); Gl.Uniform1i(U(postProg, "flipY"), 0);
            Gl.Uniform1f(U(postProg, "peak"), st.Peak);
            // For example, swoop 0 gives saturation 1.05 and swoop 1 gives 1.15.
            Gl.Uniform1f(U(postProg, "sat"), 1.05f + 0.1f * swoop);
            // For example, kick 1 with swoop 0 gives bloom 0.55.
            Gl.Uniform1f(U(postProg, "bloomAmt"), 0.3f + 0.25f * kick + 0.3f * swoop);
            Gl.BindVertexArray(emptyVao);
            Gl.glDrawArrays(Gl.TRIANGLES, 0, 3);
            // Shows the back buffer, since the pixel format is double-buffered.
            Win.SwapBuffers(dc);
        }

        // model matrix columns from P, R, S, then (hue, glow, aux amount, tint)
        void Instance(Pose p, int i, int c) {
            // Writes to slot c within this kind's run, not to the pose index i.
            int o = c * INST;
            // The columns are the rotated unit axes scaled by S, so the matrix is a rotation times
            // a uniform scale.
            V3 x = Choreo.Rot(p.R, new V3(1, 0, 0)) * p.S, y = Choreo.Rot(p.R, new V3(0, 1, 0)) * p.S, z = Choreo.Rot(p.R, new V3(0, 0, 1)) * p.S;
            // Column-major order, with the position in the fourth column.
            float[] m = { x.X, x.Y, x.Z, 0, y.X, y.Y, y.Z, 0, z.X, z.Y, z.Z, 0, p.P.X, p.P.Y, p.P.Z, 1 };
            Array.Copy(m, 0, inst, o, 16);
            // A fixed pseudo-random hue in 0..1, taken from the fractional part of a large sine,
            // so each index keeps the same hue on every frame.
            double hv = Math.Sin(i * 91.345 + 7.1) * 43758.5453;
            inst[o + 16] = (float)(hv - Math.Floor(hv)); inst[o + 17] = p.Glow; inst[o + 18] = p.A; inst[o + 19] = p.Tint;
        }

        static float[] Perspective(float fovDeg, float asp, float near, float far) {
            // f is the cotangent of half the field of view; for 70 degrees, tan 35° is about 0.70,
            // so f is about 1.43.
            float f = 1f / (float)Math.Tan(fovDeg * Math.PI / 360);
            // A column-major OpenGL projection that maps view depth from -near to -far onto -1 to
            // 1 in normalised device coordinates.
            return new[] { f / asp, 0, 0, 0, 0, f, 0, 0, 0, 0, (far + near) / (near - far), -1, 0, 0, 2 * far * near / (near - far), 0 };
        }

        public void Dispose() {
            // The context is released from the thread before it is deleted, and then the window's
            // device context is returned.
            Gl.wglMakeCurrent(IntPtr.Zero, IntPtr.Zero);
            Gl.wglDeleteContext(rc);
            Win.ReleaseDC(hwnd, dc);
        }
    }
}
