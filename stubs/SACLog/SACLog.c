/*
 * Stand-in for the native SACLog library (SACLog.dll), which no registry serves. It exports only
 * the entry points that SACLogNET calls and appends one text line per record to the file named by
 * SACLOG_FILE (SACLog.log in the working directory when unset). SACLOG_LEVEL sets the level that
 * etLogLevel returns (-1, VERB, when unset). Built by SACLog.targets into SACLog.dll.so.
 */
#include <inttypes.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define log_BYTES 9
#define log_MASKED 0x80000000u

typedef struct {
    char *function;
    char *values; /* " name=value" for each value attached since the last record */
    size_t length;
} LogContext;

static int enabled = 1;

static void append(LogContext *ctx, const char *format, ...)
{
    va_list args;
    va_start(args, format);
    int size = vsnprintf(NULL, 0, format, args);
    va_end(args);
    ctx->values = realloc(ctx->values, ctx->length + size + 1);
    va_start(args, format);
    vsnprintf(ctx->values + ctx->length, size + 1, format, args);
    va_end(args);
    ctx->length += size;
}

/* Writes "<mark> function[ text] values" and clears the values. */
static void write_record(LogContext *ctx, const char *mark, const char *text)
{
    const char *path = getenv("SACLOG_FILE");
    FILE *file = fopen(path && *path ? path : "SACLog.log", "a");
    if (file) {
        fprintf(file, "%s %s%s%s%s\n", mark, ctx->function, text ? " " : "", text ? text : "",
                ctx->values ? ctx->values : "");
        fclose(file);
    }
    free(ctx->values);
    ctx->values = NULL;
    ctx->length = 0;
}

int etLogLevel(void)
{
    const char *level = getenv("SACLOG_LEVEL");
    return level && *level ? atoi(level) : -1;
}

/* Sets the enabled state and returns it, which the callers read as "enabled" when it is 1. */
int etLogEnable(void *ctx, int on)
{
    enabled = on;
    return enabled;
}

void *etLogEnterFunction_PrepareEx(int level, const char *module, const char *function, char type)
{
    LogContext *ctx = calloc(1, sizeof(LogContext));
    ctx->function = strdup(function);
    return ctx;
}

void etLogEnterFunction_Execute(LogContext *ctx)
{
    write_record(ctx, "->", NULL);
}

void etLogOutput_Execute(LogContext *ctx, const char *caption)
{
    write_record(ctx, "..", caption);
}

int etLogLeaveFunction_Execute(LogContext *ctx, int rv)
{
    char text[16];
    snprintf(text, sizeof text, "rv=%d", rv);
    write_record(ctx, "<-", text);
    free(ctx->function);
    free(ctx);
    return rv;
}

/* log_BYTES as hex, any other type as the text of its bytes in quotes, with line breaks escaped so
   that each record stays on one line. */
int etLogBuffer(LogContext *ctx, const char *name, uint32_t type, const unsigned char *data, int size)
{
    if (type & log_MASKED) {
        append(ctx, " %s=***", name);
    } else if (type == log_BYTES) {
        append(ctx, " %s=", name);
        for (int i = 0; i < size; i++)
            append(ctx, "%02x", data[i]);
    } else {
        append(ctx, " %s=\"", name);
        for (int i = 0; i < size; i++)
            append(ctx, data[i] == '\n' ? "\\n" : data[i] == '\r' ? "\\r" : "%c", data[i]);
        append(ctx, "\"");
    }
    return 0;
}

int etLogNumber64(LogContext *ctx, const char *name, uint32_t type, uint64_t value)
{
    if (type & log_MASKED)
        append(ctx, " %s=***", name);
    else
        append(ctx, " %s=%" PRIu64, name, value);
    return 0;
}

int etLogNumber(LogContext *ctx, const char *name, uint32_t type, uint32_t value)
{
    return etLogNumber64(ctx, name, type, value);
}
