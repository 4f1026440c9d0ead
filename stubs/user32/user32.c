/*
 * Stand-in for Windows' user32.dll under Mono, built into libuser32.so and found through
 * LD_LIBRARY_PATH. It exports only SendMessageW, which MainForm.SendSimulatedDpi calls to forge
 * WM_DPICHANGED, and hands the message to Mono's own WinForms dispatch
 * (System.Windows.Forms.XplatUI.SendMessage) through the embedding API that /usr/bin/mono exports,
 * so the message reaches the window's WndProc as on Windows.
 */
#include <stddef.h>
#include <stdint.h>

typedef struct _MonoImage MonoImage;
typedef struct _MonoClass MonoClass;
typedef struct _MonoMethod MonoMethod;
typedef struct _MonoObject MonoObject;

extern MonoImage *mono_image_loaded(const char *name);
extern MonoClass *mono_class_from_name(MonoImage *image, const char *name_space, const char *name);
extern MonoMethod *mono_class_get_method_from_name(MonoClass *klass, const char *name, int param_count);
extern MonoObject *mono_runtime_invoke(MonoMethod *method, void *obj, void **params, MonoObject **exc);
extern void *mono_object_unbox(MonoObject *obj);

intptr_t SendMessageW(intptr_t hwnd, uint32_t msg, intptr_t wparam, intptr_t lparam)
{
    static MonoMethod *send;
    if (send == NULL) {
        MonoImage *image = mono_image_loaded("System.Windows.Forms");
        MonoClass *xplat = image ? mono_class_from_name(image, "System.Windows.Forms", "XplatUI") : NULL;
        send = xplat ? mono_class_get_method_from_name(xplat, "SendMessage", 4) : NULL;
        if (send == NULL)
            return 0;
    }
    int32_t message = (int32_t)msg;
    void *args[] = { &hwnd, &message, &wparam, &lparam };
    MonoObject *exc = NULL;
    MonoObject *result = mono_runtime_invoke(send, NULL, args, &exc);
    return result != NULL && exc == NULL ? *(intptr_t *)mono_object_unbox(result) : 0;
}
