/*
 * Stand-in for the native voice library AmeLiveKitNative, for the tests only: not a voice client.
 * It has the C functions that NativeLiveKitBackend calls, with the signatures written at the top of
 * that file, and keeps real state per handle, but opens no network connection and records or sends
 * no audio, so speaking, audio level, bytes and packets stay 0. The test project builds it as
 * libAmeLiveKitNative.so.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct {
    int connected;
    int microphone_enabled;
    int local_speaking;
    double local_audio_level;
    uint64_t audio_bytes_sent;
    uint64_t audio_packets_sent;
} ame_livekit_stats;

typedef struct muted_participant {
    char *identity;
    int muted;
    struct muted_participant *next;
} muted_participant;

typedef struct {
    int connected;
    int push_to_talk;
    int microphone_enabled;
    char error[256];
    muted_participant *participants;
} client;

static int fail(client *c, const char *message)
{
    snprintf(c->error, sizeof c->error, "%s", message);
    return 1;
}

const char *ame_livekit_version(void) { return "stand-in 1.0"; }

void *ame_livekit_create(void) { return calloc(1, sizeof(client)); }

void ame_livekit_destroy(void *handle)
{
    client *c = handle;
    if (!c) return;
    while (c->participants) {
        muted_participant *next = c->participants->next;
        free(c->participants->identity);
        free(c->participants);
        c->participants = next;
    }
    free(c);
}

const char *ame_livekit_last_error(void *handle) { return ((client *)handle)->error; }

int ame_livekit_connect(void *handle, const char *url, const char *token, int push_to_talk)
{
    client *c = handle;
    if (!url || !*url) return fail(c, "empty url");
    if (!token || !*token) return fail(c, "empty token");
    c->connected = 1;
    c->push_to_talk = push_to_talk;
    return 0;
}

int ame_livekit_disconnect(void *handle)
{
    client *c = handle;
    c->connected = 0;
    c->microphone_enabled = 0;
    return 0;
}

int ame_livekit_set_microphone_enabled(void *handle, int enabled)
{
    client *c = handle;
    if (!c->connected) return fail(c, "not connected");
    c->microphone_enabled = enabled != 0;
    return 0;
}

int ame_livekit_set_participant_muted(void *handle, const char *identity, int muted)
{
    client *c = handle;
    muted_participant *p = c->participants;
    while (p && strcmp(p->identity, identity) != 0) p = p->next;
    if (!p) {
        p = calloc(1, sizeof *p);
        p->identity = strdup(identity);
        p->next = c->participants;
        c->participants = p;
    }
    p->muted = muted != 0;
    return 0;
}

int ame_livekit_refresh(void *handle, ame_livekit_stats *stats)
{
    client *c = handle;
    memset(stats, 0, sizeof *stats);
    stats->connected = c->connected;
    stats->microphone_enabled = c->microphone_enabled;
    return 0;
}

/* Writes text as a JSON string: quotes and backslashes escaped, control characters dropped. */
static void append_string(FILE *out, const char *text)
{
    fputc('"', out);
    for (const char *s = text; *s; s++) {
        if (*s == '"' || *s == '\\') fputc('\\', out);
        if ((unsigned char)*s >= 0x20) fputc(*s, out);
    }
    fputc('"', out);
}

/* Writes one participant as NativeVoiceParticipant reads it (camelCase); its name is its identity. */
static void append_participant(FILE *out, const char *identity, int local, int microphone_muted, int muted_by_listener)
{
    fputs("{\"identity\":", out);
    append_string(out, identity);
    fputs(",\"name\":", out);
    append_string(out, identity);
    fprintf(out, ",\"metadata\":null,\"speaking\":false,\"local\":%s,\"microphoneMuted\":%s,\"mutedByListener\":%s}",
            local ? "true" : "false", microphone_muted ? "true" : "false", muted_by_listener ? "true" : "false");
}

int ame_livekit_participants_json(void *handle, char **json)
{
    client *c = handle;
    char *text = NULL;
    size_t length = 0;
    FILE *out = open_memstream(&text, &length);
    if (!out) return fail(c, "out of memory");
    fputc('[', out);
    if (c->connected) {
        append_participant(out, "local", 1, !c->microphone_enabled, 0);
        for (muted_participant *p = c->participants; p; p = p->next) {
            fputc(',', out);
            append_participant(out, p->identity, 0, 0, p->muted);
        }
    }
    fputc(']', out);
    fclose(out);
    *json = text;
    return 0;
}

void ame_livekit_free_string(char *value) { free(value); }
