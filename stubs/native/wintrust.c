/*
 * Stand-in for Windows' wintrust.dll (Authenticode verification) on Linux under Mono.
 *
 * Mono resolves DllImport("wintrust.dll") to libwintrust.so on LD_LIBRARY_PATH. Nothing on this
 * machine is Authenticode-signed and there is no Windows trust provider here, so WinVerifyTrust
 * answers what Windows answers for an unsigned file: TRUST_E_NOSIGNATURE (0x800B0100), the value
 * LauncherSelfCheck.TrustENosignature names.
 */

/* TRUST_E_NOSIGNATURE, 0x800B0100, as the signed LONG that WinVerifyTrust returns. */
#define TRUST_E_NOSIGNATURE ((int)0x800B0100u)

int WinVerifyTrust(void *hwnd, void *action, void *data);

int WinVerifyTrust(void *hwnd, void *action, void *data)
{
    (void)hwnd;
    (void)action;
    (void)data;
    return TRUST_E_NOSIGNATURE;
}
