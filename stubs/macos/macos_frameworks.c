/*
 * Stand-in for the macOS frameworks that SelriDor.MonoGame calls (CoreFoundation, IOSurface and
 * the CGL part of OpenGL), for Linux with GLX and Mesa. It is not those frameworks: it holds only
 * the functions and symbols the project calls. install.sh builds it and installs it at the
 * framework paths that IOSurfaceInterop names; it links libGL, so the project's gl* imports
 * resolve to Mesa's.
 *
 * Here a CGL context is a GLX context, which is current on one thread at a time, and an IOSurface
 * is plain memory that CGLTexImageIOSurface2D copies into the bound texture.
 */
#define GLX_GLXEXT_PROTOTYPES
#include <GL/gl.h>
#include <GL/glx.h>
#include <GL/glxext.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>

/* ---- CoreFoundation ---------------------------------------------------------------------- */

enum cf_kind { CF_STRING, CF_NUMBER, CF_DICTIONARY, CF_SURFACE };

/* A reference count of 0 marks a constant, which retain and release leave alone. */
typedef struct { enum cf_kind kind; int refcount; } cf_object;

typedef struct { cf_object base; const char *text; } cf_string;

typedef struct { cf_object base; int64_t value; } cf_number;

typedef struct {
    long version;
    const void *(*retain)(const void *);
    void (*release)(const void *);
} cf_callbacks;

typedef struct {
    cf_object base;
    const cf_callbacks *key_callbacks, *value_callbacks;
    int count, capacity;
    const void **keys, **values;
} cf_dictionary;

typedef struct {
    cf_object base;
    uint32_t id;
    int bytes_per_element, bytes_per_row;
    void *memory;
} io_surface;

enum { kCFNumberSInt32Type = 3, kCFNumberSInt64Type = 4 };

void CFRelease(const void *cf)
{
    cf_object *object = (cf_object *)cf;
    if (object->refcount == 0 || __atomic_sub_fetch(&object->refcount, 1, __ATOMIC_ACQ_REL) > 0)
        return;

    if (object->kind == CF_DICTIONARY) {
        cf_dictionary *dictionary = (cf_dictionary *)object;
        for (int i = 0; i < dictionary->count; i++) {
            if (dictionary->key_callbacks) dictionary->key_callbacks->release(dictionary->keys[i]);
            if (dictionary->value_callbacks) dictionary->value_callbacks->release(dictionary->values[i]);
        }
        free(dictionary->keys);
        free(dictionary->values);
    } else if (object->kind == CF_SURFACE) {
        free(((io_surface *)object)->memory);
    }
    free(object);
}

static const void *cf_retain(const void *cf)
{
    cf_object *object = (cf_object *)cf;
    if (object->refcount != 0)
        __atomic_add_fetch(&object->refcount, 1, __ATOMIC_ACQ_REL);
    return cf;
}

/* The callback structs are exported as structs, so a caller passes the symbol's own address. */
const cf_callbacks kCFTypeDictionaryKeyCallBacks = { 0, cf_retain, CFRelease };
const cf_callbacks kCFTypeDictionaryValueCallBacks = { 0, cf_retain, CFRelease };

void *CFDictionaryCreateMutable(void *allocator, int capacity, const cf_callbacks *key_callbacks,
                                const cf_callbacks *value_callbacks)
{
    cf_dictionary *dictionary = calloc(1, sizeof *dictionary);
    dictionary->base = (cf_object){ CF_DICTIONARY, 1 };
    dictionary->key_callbacks = key_callbacks;
    dictionary->value_callbacks = value_callbacks;
    return dictionary;
}

void CFDictionarySetValue(cf_dictionary *dictionary, const void *key, const void *value)
{
    if (dictionary->value_callbacks) dictionary->value_callbacks->retain(value);
    for (int i = 0; i < dictionary->count; i++) {
        if (dictionary->keys[i] == key) {
            if (dictionary->value_callbacks) dictionary->value_callbacks->release(dictionary->values[i]);
            dictionary->values[i] = value;
            return;
        }
    }
    if (dictionary->count == dictionary->capacity) {
        dictionary->capacity = dictionary->capacity ? 2 * dictionary->capacity : 8;
        dictionary->keys = realloc(dictionary->keys, dictionary->capacity * sizeof(void *));
        dictionary->values = realloc(dictionary->values, dictionary->capacity * sizeof(void *));
    }
    if (dictionary->key_callbacks) dictionary->key_callbacks->retain(key);
    dictionary->keys[dictionary->count] = key;
    dictionary->values[dictionary->count++] = value;
}

void *CFNumberCreate(void *allocator, int type, const void *value)
{
    if (type != kCFNumberSInt32Type && type != kCFNumberSInt64Type)
        return NULL;
    cf_number *number = malloc(sizeof *number);
    number->base = (cf_object){ CF_NUMBER, 1 };
    number->value = type == kCFNumberSInt32Type ? *(const int32_t *)value : *(const int64_t *)value;
    return number;
}

/* The number stored under key, or fallback when there is none. */
static int64_t dictionary_number(const cf_dictionary *dictionary, const void *key, int64_t fallback)
{
    for (int i = 0; i < dictionary->count; i++) {
        const cf_number *number = dictionary->values[i];
        if (dictionary->keys[i] == key && number->base.kind == CF_NUMBER)
            return number->value;
    }
    return fallback;
}

/* ---- IOSurface --------------------------------------------------------------------------- */

#define SURFACE_KEY(name) \
    static const cf_string name##_key = { { CF_STRING, 0 }, #name }; \
    const cf_string *const name = &name##_key;

SURFACE_KEY(kIOSurfaceWidth)
SURFACE_KEY(kIOSurfaceHeight)
SURFACE_KEY(kIOSurfaceBytesPerElement)
SURFACE_KEY(kIOSurfaceBytesPerRow)
SURFACE_KEY(kIOSurfaceAllocSize)
SURFACE_KEY(kIOSurfacePixelFormat)

enum { ROW_ALIGNMENT = 64, ALLOCATION_ALIGNMENT = 4096 };

static size_t align_up(size_t value, size_t alignment)
{
    return (value + alignment - 1) / alignment * alignment;
}

size_t IOSurfaceAlignProperty(const void *property, size_t value)
{
    if (property == kIOSurfaceBytesPerRow) return align_up(value, ROW_ALIGNMENT);
    if (property == kIOSurfaceAllocSize) return align_up(value, ALLOCATION_ALIGNMENT);
    return value;
}

void *IOSurfaceCreate(const cf_dictionary *properties)
{
    static uint32_t last_id;
    int width = dictionary_number(properties, kIOSurfaceWidth, 0);
    int height = dictionary_number(properties, kIOSurfaceHeight, 0);
    if (width <= 0 || height <= 0)
        return NULL;

    io_surface *surface = calloc(1, sizeof *surface);
    surface->base = (cf_object){ CF_SURFACE, 1 };
    surface->id = __atomic_add_fetch(&last_id, 1, __ATOMIC_ACQ_REL);
    surface->bytes_per_element = dictionary_number(properties, kIOSurfaceBytesPerElement, 4);
    surface->bytes_per_row = dictionary_number(properties, kIOSurfaceBytesPerRow,
        IOSurfaceAlignProperty(kIOSurfaceBytesPerRow, (size_t)width * surface->bytes_per_element));
    size_t rows = (size_t)surface->bytes_per_row * height;
    size_t alloc_size = dictionary_number(properties, kIOSurfaceAllocSize, rows);
    surface->memory = calloc(1, alloc_size < rows ? rows : alloc_size);
    return surface;
}

uint32_t IOSurfaceGetID(const io_surface *surface) { return surface->id; }

size_t IOSurfaceGetBytesPerRow(const io_surface *surface) { return surface->bytes_per_row; }

/* ---- CGL on GLX -------------------------------------------------------------------------- */

enum {
    kCGLPFAColorSize = 8, kCGLPFADepthSize = 12, kCGLPFAStencilSize = 13, kCGLPFAOpenGLProfile = 99,
    kCGLOGLPVersion_Legacy = 0x1000,
};
enum {
    kCGLNoError = 0, kCGLBadPixelFormat = 10002, kCGLBadContext = 10004, kCGLBadDisplay = 10006,
    kCGLBadValue = 10008,
};

typedef struct { GLXFBConfig *configs; int major, minor; } cgl_pixel_format;

/* Each context seen, with the display and drawable it was last current on. */
typedef struct cgl_context {
    GLXContext context;
    Display *display;
    GLXDrawable drawable;
    GLXPbuffer pbuffer; /* the offscreen drawable of a context made by CGLCreateContext */
    struct cgl_context *next;
} cgl_context;

static pthread_mutex_t contexts_lock = PTHREAD_MUTEX_INITIALIZER;
static cgl_context *contexts;
static Display *offscreen_display;

/* Call with contexts_lock held. */
static cgl_context *find_context(GLXContext context, int add)
{
    for (cgl_context *entry = contexts; entry; entry = entry->next)
        if (entry->context == context)
            return entry;
    if (!add)
        return NULL;
    cgl_context *entry = calloc(1, sizeof *entry);
    entry->context = context;
    entry->next = contexts;
    contexts = entry;
    return entry;
}

GLXContext CGLGetCurrentContext(void)
{
    GLXContext context = glXGetCurrentContext();
    if (context) {
        pthread_mutex_lock(&contexts_lock);
        cgl_context *entry = find_context(context, 1);
        entry->display = glXGetCurrentDisplay();
        entry->drawable = glXGetCurrentDrawable();
        pthread_mutex_unlock(&contexts_lock);
    }
    return context;
}

int CGLSetCurrentContext(GLXContext context)
{
    if (!context) {
        Display *display = glXGetCurrentDisplay();
        if (display) glXMakeCurrent(display, None, NULL);
        return kCGLNoError;
    }

    pthread_mutex_lock(&contexts_lock);
    cgl_context *entry = find_context(context, 0);
    cgl_context seen = entry ? *entry : (cgl_context){ 0 };
    pthread_mutex_unlock(&contexts_lock);
    if (!entry)
        return kCGLBadContext;
    if (glXGetCurrentContext() == context && glXGetCurrentDrawable() == seen.drawable)
        return kCGLNoError;
    return glXMakeCurrent(seen.display, seen.drawable, context) ? kCGLNoError : kCGLBadContext;
}

int CGLChoosePixelFormat(const int *attributes, cgl_pixel_format **pixel_format, int *count)
{
    int color = 24, depth = 0, stencil = 0, profile = kCGLOGLPVersion_Legacy;
    for (const int *a = attributes; *a; a++) {
        switch (*a) {
        case kCGLPFAColorSize: color = *++a; break;
        case kCGLPFADepthSize: depth = *++a; break;
        case kCGLPFAStencilSize: stencil = *++a; break;
        case kCGLPFAOpenGLProfile: profile = *++a; break;
        default: break; /* the other attributes the project passes take no value */
        }
    }
    *pixel_format = NULL;
    *count = 0;

    pthread_mutex_lock(&contexts_lock);
    if (!offscreen_display) offscreen_display = XOpenDisplay(NULL);
    pthread_mutex_unlock(&contexts_lock);
    if (!offscreen_display)
        return kCGLBadDisplay;

    /* A 32-bit colour size counts the alpha channel too. */
    const int glx_attributes[] = {
        GLX_DRAWABLE_TYPE, GLX_PBUFFER_BIT, GLX_RENDER_TYPE, GLX_RGBA_BIT,
        GLX_RED_SIZE, 8, GLX_GREEN_SIZE, 8, GLX_BLUE_SIZE, 8, GLX_ALPHA_SIZE, color >= 32 ? 8 : 0,
        GLX_DEPTH_SIZE, depth, GLX_STENCIL_SIZE, stencil, None,
    };
    GLXFBConfig *configs = glXChooseFBConfig(offscreen_display, DefaultScreen(offscreen_display),
                                             glx_attributes, count);
    if (!configs || *count == 0)
        return kCGLNoError;

    cgl_pixel_format *format = malloc(sizeof *format);
    format->configs = configs;
    /* A profile value carries its GL version in its top digits: 0x4100 is 4.1. */
    format->major = profile >> 12;
    format->minor = (profile >> 8) & 0xF;
    *pixel_format = format;
    return kCGLNoError;
}

int CGLDestroyPixelFormat(cgl_pixel_format *pixel_format)
{
    if (!pixel_format)
        return kCGLBadPixelFormat;
    XFree(pixel_format->configs);
    free(pixel_format);
    return kCGLNoError;
}

int CGLCreateContext(const cgl_pixel_format *pixel_format, GLXContext share, GLXContext *context)
{
    *context = NULL;
    if (!pixel_format)
        return kCGLBadPixelFormat;

    const int context_attributes[] = {
        GLX_CONTEXT_MAJOR_VERSION_ARB, pixel_format->major,
        GLX_CONTEXT_MINOR_VERSION_ARB, pixel_format->minor,
        GLX_CONTEXT_PROFILE_MASK_ARB, pixel_format->major >= 3
            ? GLX_CONTEXT_CORE_PROFILE_BIT_ARB : GLX_CONTEXT_COMPATIBILITY_PROFILE_BIT_ARB,
        None,
    };
    GLXContext created = glXCreateContextAttribsARB(offscreen_display, pixel_format->configs[0], share,
                                                    True, context_attributes);
    if (!created)
        return kCGLBadContext;

    const int pbuffer_attributes[] = { GLX_PBUFFER_WIDTH, 1, GLX_PBUFFER_HEIGHT, 1, None };
    GLXPbuffer pbuffer = glXCreatePbuffer(offscreen_display, pixel_format->configs[0], pbuffer_attributes);

    pthread_mutex_lock(&contexts_lock);
    cgl_context *entry = find_context(created, 1);
    entry->display = offscreen_display;
    entry->drawable = entry->pbuffer = pbuffer;
    pthread_mutex_unlock(&contexts_lock);
    *context = created;
    return kCGLNoError;
}

int CGLDestroyContext(GLXContext context)
{
    pthread_mutex_lock(&contexts_lock);
    cgl_context **link = &contexts;
    while (*link && (*link)->context != context)
        link = &(*link)->next;
    cgl_context *entry = *link;
    if (entry) *link = entry->next;
    pthread_mutex_unlock(&contexts_lock);
    if (!entry)
        return kCGLBadContext;

    if (glXGetCurrentContext() == context)
        glXMakeCurrent(entry->display, None, NULL);
    glXDestroyContext(entry->display, context);
    if (entry->pbuffer)
        glXDestroyPbuffer(entry->display, entry->pbuffer);
    free(entry);
    return kCGLNoError;
}

/* Copies the surface's memory, row by row at its own stride, into the bound texture. */
int CGLTexImageIOSurface2D(GLXContext context, GLenum target, GLenum internal_format, GLsizei width,
                           GLsizei height, GLenum format, GLenum type, const io_surface *surface,
                           GLuint plane)
{
    glPixelStorei(GL_UNPACK_ROW_LENGTH, surface->bytes_per_row / surface->bytes_per_element);
    glTexImage2D(target, 0, internal_format, width, height, 0, format, type, surface->memory);
    glPixelStorei(GL_UNPACK_ROW_LENGTH, 0);
    return glGetError() == GL_NO_ERROR ? kCGLNoError : kCGLBadValue;
}
