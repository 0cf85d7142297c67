/* Stand-in for the preview pane of Windows' screensaver settings page: an X window that starts
   the saver with "/p <its window id>" and closes after the given number of seconds.
   Usage: previewpane SECONDS saver-command [args...]   (the window id is appended after /p) */
#include <X11/Xlib.h>
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>
#include <sys/wait.h>

int main(int argc, char **argv) {
    if (argc < 3) { fprintf(stderr, "usage: %s seconds saver-command [args...]\n", argv[0]); return 1; }
    Display *d = XOpenDisplay(NULL);
    if (!d) { fprintf(stderr, "previewpane: no X display\n"); return 1; }
    Window w = XCreateSimpleWindow(d, DefaultRootWindow(d), 40, 40, 320, 240, 1,
                                   BlackPixel(d, 0), WhitePixel(d, 0));
    XStoreName(d, w, "Screen saver preview");
    XMapWindow(d, w);
    XSync(d, False);
    char id[32]; snprintf(id, sizeof id, "%lu", (unsigned long)w);
    printf("previewpane: window %s\n", id); fflush(stdout);
    pid_t pid = fork();
    if (pid == 0) {
        char **a = calloc(argc + 2, sizeof *a); int n = 0;
        for (int i = 2; i < argc; i++) a[n++] = argv[i];
        a[n++] = "/p"; a[n++] = id;
        execvp(a[0], a);
        perror("previewpane: exec"); _exit(127);
    }
    sleep(atoi(argv[1]));
    XDestroyWindow(d, w);
    XSync(d, False);
    printf("previewpane: window closed\n"); fflush(stdout);
    int st = 0;
    for (int i = 0; i < 100; i++) {
        if (waitpid(pid, &st, WNOHANG) == pid) {
            printf("previewpane: saver ended by itself\n"); return 0;
        }
        usleep(100000);
    }
    printf("previewpane: saver still running after 10 s\n");
    kill(pid, 9);
    return 2;
}
