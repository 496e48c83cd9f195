/*
 * Stand-in for user32.dll's mouse_event, which Windows has and Linux does not. Mono looks
 * "user32.dll" up as libuser32.so. The button presses and releases that the flags name are made
 * on the program's X display (DISPLAY) through XTest; dx, dy and the other arguments are not used.
 *
 * Windows queues such input behind what the program is still handling. Under Mono the program
 * holds a pointer grab until it has handled a release, so a press is made from a thread that
 * waits until the pointer is no longer grabbed.
 */
#include <pthread.h>
#include <unistd.h>
#include <X11/Xlib.h>
#include <X11/extensions/XTest.h>

#define MOUSEEVENTF_LEFTDOWN 0x0002
#define MOUSEEVENTF_LEFTUP 0x0004
#define MOUSEEVENTF_RIGHTDOWN 0x0008
#define MOUSEEVENTF_RIGHTUP 0x0010
#define MOUSEEVENTF_MIDDLEDOWN 0x0020
#define MOUSEEVENTF_MIDDLEUP 0x0040

static void send_button(unsigned int button, Bool press)
{
    Display *display = XOpenDisplay(NULL);
    if (display == NULL)
        return;
    XTestFakeButtonEvent(display, button, press, CurrentTime);
    XCloseDisplay(display);
}

static void *press_when_ungrabbed(void *arg)
{
    unsigned int button = (unsigned int)(size_t)arg;
    Display *display = XOpenDisplay(NULL);
    if (display == NULL)
        return NULL;

    /* Wait up to two seconds for the program to let go of the pointer. */
    for (int i = 0; i < 200; i++) {
        if (XGrabPointer(display, DefaultRootWindow(display), False, 0, GrabModeAsync,
                         GrabModeAsync, None, None, CurrentTime) == GrabSuccess) {
            XUngrabPointer(display, CurrentTime);
            break;
        }
        usleep(10000);
    }

    XTestFakeButtonEvent(display, button, True, CurrentTime);
    XCloseDisplay(display);
    return NULL;
}

static void press_later(unsigned int button)
{
    pthread_t thread;
    if (pthread_create(&thread, NULL, press_when_ungrabbed, (void *)(size_t)button) == 0)
        pthread_detach(thread);
}

void mouse_event(int dwFlags, int dx, int dy, int dwData, int dwExtraInfo)
{
    if (dwFlags & MOUSEEVENTF_LEFTUP)
        send_button(1, False);
    if (dwFlags & MOUSEEVENTF_MIDDLEUP)
        send_button(2, False);
    if (dwFlags & MOUSEEVENTF_RIGHTUP)
        send_button(3, False);
    if (dwFlags & MOUSEEVENTF_LEFTDOWN)
        press_later(1);
    if (dwFlags & MOUSEEVENTF_MIDDLEDOWN)
        press_later(2);
    if (dwFlags & MOUSEEVENTF_RIGHTDOWN)
        press_later(3);
}
