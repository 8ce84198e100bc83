/*
 * Stand-in for SytaLor.dll, the native anti-piracy engine that
 * Syromex.AntiPiracy (001_SymeLia/src/SytaLor.cs) calls. The real engine
 * can't be had; this one always refuses: no licence check ever passes here.
 *
 * Built into libSytaLor.so by stubs/start; its two functions are renamed to
 * the ordinal names "#2" (SymeLiaInit) and "#1" (SymeLiaCall) that the
 * DllImports ask for.
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

/* AntiPiracyErrorCode values */
#define AP_OK 0
#define AP_PIRACY 80000004

/* SymeLiaCall indexes (NativeMethods in SytaLor.cs) */
#define AP_KEY_EXCHANGE 20306795
#define AP_CHECK 352460782
#define AP_FREE 326920407

/* the caller's in/out buffer (NativeMethods.InternalCall) */
#define AP_BUFFER_SIZE 4096

#pragma pack(push, 1)
typedef struct
{
    uint32_t param;
    uint32_t file_checksum;
    uint32_t memory_checksum;
    uint16_t file_name[260];
    uint32_t crc32_a;
    uint64_t crc32_tick_count_a;
    uint32_t new_crc32;
    uint64_t new_crc32_tick_count;
    void *buffer;
    uint32_t buffer_length;
} error_info;
#pragma pack(pop)

typedef void (*ap_callback)(uint32_t error_code, error_info *info);

static ap_callback stored_callback;

int SymeLiaInit(void *ctx, ap_callback callback)
{
    (void)ctx;
    stored_callback = callback;
    return AP_OK;
}

int SymeLiaCall(int32_t index, void *ctx, const char *user, int user_len,
                const char *pwd, int pwd_len, char *buffer, int32_t *out_len)
{
    error_info info;
    (void)ctx;

    switch (index)
    {
    case AP_KEY_EXCHANGE:
        *out_len = snprintf(buffer, AP_BUFFER_SIZE, "request:%.*s:%.*s",
                            user_len, user ? user : "", pwd_len, pwd ? pwd : "");
        return AP_OK;

    case AP_FREE:
        return AP_OK;

    case AP_CHECK:
        if (stored_callback)
        {
            memset(&info, 0, sizeof(info));
            stored_callback(AP_PIRACY, &info);
        }
        return AP_PIRACY;

    default:
        return AP_PIRACY;
    }
}
