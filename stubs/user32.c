/* Stand-in for Windows' user32.dll, built as libuser32.so: FindWindow over the X display, and a
   queue of thread messages per thread id for the calls that SimpleApplication makes. */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/syscall.h>
#include <unistd.h>

#define WM_QUIT 18

typedef struct { void *hwnd; int message; intptr_t wParam, lParam; int time, pt_x, pt_y; } MSG;
typedef struct node { int thread; MSG msg; struct node *next; } node;

static node *queue;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t posted = PTHREAD_COND_INITIALIZER;

static int quiet(Display *d, XErrorEvent *e) { return 0; }

/* A top-level window (a child of the root) whose class and title match; NULL matches any. */
void *FindWindow(const char *cls, const char *title)
{
    Display *d = XOpenDisplay(NULL);
    Window root, parent, *kids = NULL, found = 0;
    unsigned int n, i;
    if (!d)
        return NULL;
    XErrorHandler old = XSetErrorHandler(quiet);
    if (XQueryTree(d, DefaultRootWindow(d), &root, &parent, &kids, &n)) {
        for (i = 0; i < n && !found; i++) {
            XClassHint hint = { NULL, NULL };
            char *name = NULL;
            XGetClassHint(d, kids[i], &hint);
            XFetchName(d, kids[i], &name);
            if ((!cls || (hint.res_class && !strcmp(hint.res_class, cls))) && (!title || (name && !strcmp(name, title))))
                found = kids[i];
            if (hint.res_name) XFree(hint.res_name);
            if (hint.res_class) XFree(hint.res_class);
            if (name) XFree(name);
        }
        if (kids) XFree(kids);
    }
    XSync(d, False);
    XSetErrorHandler(old);
    XCloseDisplay(d);
    return (void *)found;
}

static int thread_id(void) { return (int)syscall(SYS_gettid); }

/* The link that points at the first message of this thread, or at the end of the queue. */
static node **first(int thread)
{
    node **p = &queue;
    while (*p && (*p)->thread != thread)
        p = &(*p)->next;
    return p;
}

int PostThreadMessage(int thread, int message, int wParam, int lParam)
{
    node *n = calloc(1, sizeof *n), **p = &queue;
    if (!n)
        return 0;
    n->thread = thread;
    n->msg.message = message;
    n->msg.wParam = wParam;
    n->msg.lParam = lParam;
    pthread_mutex_lock(&lock);
    while (*p)
        p = &(*p)->next;
    *p = n;
    pthread_cond_broadcast(&posted);
    pthread_mutex_unlock(&lock);
    return 1;
}

static void take(node **p, MSG *msg, int remove)
{
    node *n = *p;
    *msg = n->msg;
    if (remove) {
        *p = n->next;
        free(n);
    }
}

int PeekMessage(MSG *msg, void *hwnd, int min, int max, int remove)
{
    pthread_mutex_lock(&lock);
    node **p = first(thread_id());
    int found = *p != NULL;
    if (found)
        take(p, msg, remove & 1);
    pthread_mutex_unlock(&lock);
    return found;
}

static node **wait_first(void)
{
    node **p;
    while (!*(p = first(thread_id())))
        pthread_cond_wait(&posted, &lock);
    return p;
}

static int get_message(MSG *msg)
{
    pthread_mutex_lock(&lock);
    take(wait_first(), msg, 1);
    pthread_mutex_unlock(&lock);
    return msg->message != WM_QUIT;
}

int GetMessageA(MSG *msg, void *hwnd, int min, int max) { return get_message(msg); }
int GetMessageW(MSG *msg, void *hwnd, int min, int max) { return get_message(msg); }

void WaitMessage(void)
{
    pthread_mutex_lock(&lock);
    wait_first();
    pthread_mutex_unlock(&lock);
}

/* Thread messages have no window, so there is nothing to translate or dispatch. */
int TranslateMessage(MSG *msg) { return 0; }
intptr_t DispatchMessageA(MSG *msg) { return 0; }
intptr_t DispatchMessageW(MSG *msg) { return 0; }
int IsWindowUnicode(void *hwnd) { return 0; }
