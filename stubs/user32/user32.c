/*
 * Stand-in for the three Windows user32.dll calls that LinkWindow imports (ReleaseCapture,
 * SendMessage, SetForegroundWindow), which Mono has no library for. Built as libuser32.so and laid
 * beside ComputerLink.exe, where Mono looks for it. Each call does nothing and reports so: Restore
 * has already activated the window through WinForms, and dragging the header does not move the
 * window here.
 */
#include <stdint.h>

int ReleaseCapture(void) { return 0; }

intptr_t SendMessage(intptr_t window, int message, intptr_t wparam, intptr_t lparam) { return 0; }

int SetForegroundWindow(intptr_t window) { return 0; }
