/* Stand-in for the two functions of Windows' user32.dll that Redirect.exe imports, for Mono on X11.
 * Built into libuser32.so, which Mono loads for DllImport("user32.dll").
 * RegisterWindowMessage: the same id for the same string in every process, from a hash of the string.
 * PostMessage: sends the message as Mono's Windows Forms takes a posted one, an X ClientMessage of type
 * "_SWF_PostMessageAtom" with data.l = { window, msg, wParam, lParam }. A Form's handle is the X window
 * right below its top-level window, so HWND_BROADCAST goes to every child of each child of the root. */
#include <X11/Xlib.h>

#define HWND_BROADCAST 0xffff

unsigned int RegisterWindowMessage(const char *message)
{
    unsigned int hash = 5381;
    while (*message) hash = hash * 33 + (unsigned char)*message++;
    return 0xC000 + hash % 0x4000;
}

static void post(Display *display, Window window, Atom type, unsigned int msg, long wparam, long lparam)
{
    XEvent event = { 0 };
    event.xclient.type = ClientMessage;
    event.xclient.window = window;
    event.xclient.message_type = type;
    event.xclient.format = 32;
    event.xclient.data.l[0] = window;
    event.xclient.data.l[1] = msg;
    event.xclient.data.l[2] = wparam;
    event.xclient.data.l[3] = lparam;
    XSendEvent(display, window, False, NoEventMask, &event);
}

int PostMessage(long hwnd, unsigned int msg, long wparam, long lparam)
{
    Display *display = XOpenDisplay(NULL);
    if (!display) return 0;
    Atom type = XInternAtom(display, "_SWF_PostMessageAtom", False);
    if (hwnd != HWND_BROADCAST) post(display, hwnd, type, msg, wparam, lparam);
    else
    {
        Window root, parent, *tops, *children;
        unsigned int topCount, childCount;
        XQueryTree(display, DefaultRootWindow(display), &root, &parent, &tops, &topCount);
        for (unsigned int i = 0; i < topCount; i++)
        {
            if (!XQueryTree(display, tops[i], &root, &parent, &children, &childCount)) continue;
            for (unsigned int j = 0; j < childCount; j++) post(display, children[j], type, msg, wparam, lparam);
            if (children) XFree(children);
        }
        if (tops) XFree(tops);
    }
    XCloseDisplay(display);
    return 1;
}
