/* Stand-in for the Windows host: the parts of user32, gdi32, opengl32 and kernel32 that the saver and
   the setup import, done on the X server through Xlib and GLX (Mesa does the OpenGL work).
   Built once as libwin32.so and reached as libuser32.so, libgdi32.so, libopengl32.so and libkernel32.so.
   A window handle and a device context are both the X window id (Control.Handle under Mono).
   SystemParametersInfo and MoveFileEx keep their state in files under $HOME/.winstub. */
#include <X11/Xlib.h>
#include <GL/glx.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef struct { int32_t l, t, r, b; } RECT;
typedef struct { Window w; GLXFBConfig cfg; int fmt; int32_t style; int has_style; } WinState;
typedef struct { GLXContext ctx; GLXFBConfig cfg; } Ctx;

static Display *dpy;
static WinState wins[64];
static int nwins;
static int x_error;

static Display *D(void) { if (!dpy) dpy = XOpenDisplay(NULL); return dpy; }

static WinState *state(Window w, int create) {
    for (int i = 0; i < nwins; i++) if (wins[i].w == w) return &wins[i];
    if (!create || nwins == 64) return NULL;
    memset(&wins[nwins], 0, sizeof(WinState));
    wins[nwins].w = w;
    return &wins[nwins++];
}

static int on_error(Display *d, XErrorEvent *e) { (void)d; x_error = e->error_code; return 0; }

/* window attributes without letting a bad window end the process */
static int attrs(Window w, XWindowAttributes *a) {
    if (!D() || !w) return 0;
    XSync(dpy, False);
    int (*old)(Display *, XErrorEvent *) = XSetErrorHandler(on_error);
    x_error = 0;
    int ok = XGetWindowAttributes(dpy, w, a);
    XSync(dpy, False);
    XSetErrorHandler(old);
    return ok && !x_error;
}

/* ---- user32 ---- */
void *GetDC(void *h) { return h; }
int ReleaseDC(void *h, void *dc) { (void)h; (void)dc; return 1; }
int IsWindow(void *h) { XWindowAttributes a; return attrs((Window)h, &a); }
int SetProcessDPIAware(void) { return 1; }
int SetProcessDpiAwarenessContext(void *v) { (void)v; return 1; }

int GetClientRect(void *h, RECT *r) {
    XWindowAttributes a;
    memset(r, 0, sizeof *r);
    if (!attrs((Window)h, &a)) return 0;
    r->r = a.width; r->b = a.height;
    return 1;
}

/* the child is Mono's client window: its top-level ancestor is what moves into the parent */
void *SetParent(void *child, void *parent) {
    Window w = (Window)child, root, up, *kids; unsigned n;
    if (!D()) return NULL;
    for (;;) {
        if (!XQueryTree(dpy, w, &root, &up, &kids, &n)) return NULL;
        if (kids) XFree(kids);
        if (up == root) break;
        w = up;
    }
    XReparentWindow(dpy, w, (Window)parent, 0, 0);
    XFlush(dpy);
    return (void *)root;
}

int32_t SetWindowLongA(void *h, int idx, int32_t v) {
    WinState *s = state((Window)h, 1);
    if (!s || idx != -16) return 0;
    int32_t old = s->style; s->style = v; s->has_style = 1;
    return old;
}
int32_t SetWindowLong(void *h, int idx, int32_t v) { return SetWindowLongA(h, idx, v); }
int32_t GetWindowLongA(void *h, int idx) {
    WinState *s = state((Window)h, 0);
    return s && idx == -16 ? s->style : 0;
}
int32_t GetWindowLong(void *h, int idx) { return GetWindowLongA(h, idx); }

static void state_path(char *buf, size_t n, const char *name) {
    const char *home = getenv("HOME");
    snprintf(buf, n, "%s/.winstub", home ? home : "/tmp");
    mkdir(buf, 0755);
    snprintf(buf, n, "%s/.winstub/%s", home ? home : "/tmp", name);
}

/* the screensaver's timeout (seconds) and on/off, as "timeout active" in one file */
int SystemParametersInfoA(unsigned action, unsigned param, void *pv, unsigned winIni) {
    char p[1024]; unsigned timeout = 600, active = 0;
    (void)winIni;
    state_path(p, sizeof p, "spi");
    FILE *f = fopen(p, "r");
    if (f) { if (fscanf(f, "%u %u", &timeout, &active) != 2) { timeout = 600; active = 0; } fclose(f); }
    switch (action) {
    case 14: if (!pv) return 0; *(int32_t *)pv = (int32_t)timeout; return 1;
    case 16: if (!pv) return 0; *(int32_t *)pv = (int32_t)active; return 1;
    case 15: timeout = param; break;
    case 17: active = param ? 1 : 0; break;
    default: return 0;
    }
    if (!(f = fopen(p, "w"))) return 0;
    fprintf(f, "%u %u\n", timeout, active);
    fclose(f);
    return 1;
}
int SystemParametersInfo(unsigned a, unsigned p, void *pv, unsigned w) { return SystemParametersInfoA(a, p, pv, w); }

/* ---- kernel32 ---- */
static void utf16_to_utf8(const uint16_t *s, char *out, size_t n) {
    size_t o = 0;
    for (; s && *s && o + 4 < n; s++) {
        unsigned c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (s[1] - 0xDC00); s++; }
        if (c < 0x80) out[o++] = (char)c;
        else if (c < 0x800) { out[o++] = (char)(0xC0 | c >> 6); out[o++] = (char)(0x80 | (c & 63)); }
        else if (c < 0x10000) { out[o++] = (char)(0xE0 | c >> 12); out[o++] = (char)(0x80 | (c >> 6 & 63)); out[o++] = (char)(0x80 | (c & 63)); }
        else { out[o++] = (char)(0xF0 | c >> 18); out[o++] = (char)(0x80 | (c >> 12 & 63)); out[o++] = (char)(0x80 | (c >> 6 & 63)); out[o++] = (char)(0x80 | (c & 63)); }
    }
    out[o] = 0;
}

/* only MOVEFILE_DELAY_UNTIL_REBOOT (4) is asked for: the move is recorded as pending, "from" TAB "to" */
int MoveFileExW(const uint16_t *from, const uint16_t *to, int flags) {
    char a[4096], b[4096], p[1024];
    if (!(flags & 4) || !from) return 0;
    utf16_to_utf8(from, a, sizeof a); utf16_to_utf8(to, b, sizeof b);
    state_path(p, sizeof p, "pending-moves");
    FILE *f = fopen(p, "a");
    if (!f) return 0;
    fprintf(f, "%s\t%s\n", a, b);
    fclose(f);
    return 1;
}
int MoveFileEx(const uint16_t *from, const uint16_t *to, int flags) { return MoveFileExW(from, to, flags); }

/* ---- gdi32 ---- */
static GLXFBConfig *configs(int *n) { *n = 0; return D() ? glXGetFBConfigs(dpy, DefaultScreen(dpy), n) : NULL; }

/* a 1-based index of the double-buffered config with depth that matches the window's visual */
int ChoosePixelFormat(void *dc, const uint8_t *pfd) {
    XWindowAttributes a; int n, best = 0, v;
    if (!attrs((Window)dc, &a)) return 0;
    int depth = pfd ? pfd[24] : 24;
    GLXFBConfig *c = configs(&n);
    for (int i = 0; i < n && !best; i++) {
        XVisualInfo *vi = glXGetVisualFromFBConfig(dpy, c[i]);
        if (!vi) continue;
        int ok = vi->visualid == XVisualIDFromVisual(a.visual);
        XFree(vi);
        glXGetFBConfigAttrib(dpy, c[i], GLX_DOUBLEBUFFER, &v); ok = ok && v;
        glXGetFBConfigAttrib(dpy, c[i], GLX_DEPTH_SIZE, &v); ok = ok && v >= depth;
        glXGetFBConfigAttrib(dpy, c[i], GLX_RENDER_TYPE, &v); ok = ok && (v & GLX_RGBA_BIT);
        if (ok) best = i + 1;
    }
    if (c) XFree(c);
    return best;
}

int SetPixelFormat(void *dc, int f, const void *pfd) {
    int n; (void)pfd;
    WinState *s = state((Window)dc, 1);
    if (!s || s->fmt) return s && s->fmt == f;
    GLXFBConfig *c = configs(&n);
    if (f < 1 || f > n) { if (c) XFree(c); return 0; }
    s->cfg = c[f - 1]; s->fmt = f;
    XFree(c);
    return 1;
}

int SwapBuffers(void *dc) { if (!D()) return 0; glXSwapBuffers(dpy, (Window)dc); return 1; }

/* ---- opengl32 ---- */
static Ctx *new_ctx(GLXContext g, GLXFBConfig cfg) {
    if (!g) return NULL;
    Ctx *c = malloc(sizeof *c);
    c->ctx = g; c->cfg = cfg;
    return c;
}

void *wglCreateContext(void *dc) {
    WinState *s = state((Window)dc, 0);
    if (!s || !s->fmt) return NULL;
    return new_ctx(glXCreateNewContext(dpy, s->cfg, GLX_RGBA_TYPE, NULL, True), s->cfg);
}

/* the WGL and GLX ARB_create_context attributes are the same numbers */
void *wglCreateContextAttribsARB(void *dc, void *share, const int *attribs) {
    typedef GLXContext (*F)(Display *, GLXFBConfig, GLXContext, Bool, const int *);
    WinState *s = state((Window)dc, 0);
    F f = (F)glXGetProcAddress((const GLubyte *)"glXCreateContextAttribsARB");
    if (!s || !s->fmt || !f) return NULL;
    return new_ctx(f(dpy, s->cfg, share ? ((Ctx *)share)->ctx : NULL, True, attribs), s->cfg);
}

int wglMakeCurrent(void *dc, void *rc) {
    if (!D()) return 0;
    if (!rc) return glXMakeCurrent(dpy, None, NULL);
    return glXMakeCurrent(dpy, (Window)dc, ((Ctx *)rc)->ctx);
}

int wglDeleteContext(void *rc) {
    if (!rc || !D()) return 0;
    if (glXGetCurrentContext() == ((Ctx *)rc)->ctx) glXMakeCurrent(dpy, None, NULL);
    glXDestroyContext(dpy, ((Ctx *)rc)->ctx);
    free(rc);
    return 1;
}

void *wglGetProcAddress(const char *name) {
    if (!strcmp(name, "wglCreateContextAttribsARB")) return (void *)wglCreateContextAttribsARB;
    return (void *)glXGetProcAddress((const GLubyte *)name);
}
