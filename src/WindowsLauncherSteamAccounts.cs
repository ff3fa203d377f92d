/*
 * Finds which signed-in Steam account belongs to a chosen client executable. It validates the
 * path, then checks the current user's ActiveProcess registry keys for a process id and active
 * user. It opens that process and accepts it only if it is alive, runs in the caller's Windows
 * session, and runs the same executable. The result carries a session key built from the process
 * identity, which later checks compare to detect a restarted or switched client. A state string
 * reports each failure, and a final re-read of the process and registry catches changes made
 * during the read.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace SelreRa {
    public sealed class WindowsLauncherSteamAccounts : ILauncherSteamAccounts {
        public LauncherSteamAccount Read(string selectedClient, bool includePersona) {
            return Read(selectedClient, includePersona, Registry.CurrentUser);
        }
        /// <summary>
        /// Does the work for the public overload, reading from whatever registry root is given; the
        /// public overload always passes the current-user hive.
        /// </summary>
        internal LauncherSteamAccount Read(string selectedClient, bool includePersona, RegistryKey userRoot) {
            // This default state survives only if no registry key leads to a matching live process
            // and no handled exception occurs.
            var result = new LauncherSteamAccount { ClientPath = selectedClient ?? "", State = "client_not_running" };
            // A relative, missing or non-client path stops before any registry or process access.
            if (string.IsNullOrWhiteSpace(selectedClient)
                || !Path.IsPathRooted(selectedClient)
                || !Steam.IsClientExecutable(selectedClient)
                || !File.Exists(selectedClient)) {
                result.State = "not_installed";
                return result;
            }
            // The keys are tried in order and the first match returns, so a steamchina client
            // prefers the China keys but still falls back to the plain Steam key.
            string[] keys = Steam.ClientScheme(selectedClient) == "steamchina"
                ? new[] {
                    "Software\\Valve\\SteamChina\\ActiveProcess",
                    "Software\\Valve\\Steam China\\ActiveProcess",
                    "Software\\Valve\\Steam\\ActiveProcess"
                }
                : new[] { "Software\\Valve\\Steam\\ActiveProcess", "Software\\Valve\\SteamChina\\ActiveProcess" };
            foreach (string keyPath in keys) {
                try {
                    using (RegistryKey key = userRoot.OpenSubKey(keyPath)) {
                        if (key == null) {
                            continue;
                        }
                        uint pid = LauncherSteamAccount.RegistryNumber(key.GetValue("pid"));
                        uint account = LauncherSteamAccount.RegistryNumber(key.GetValue("ActiveUser"));
                        // The pid is later cast to int, so zero and values above int.MaxValue are
                        // skipped rather than wrapped into a wrong process id.
                        if (pid == 0 || pid > int.MaxValue) {
                            continue;
                        }
                        using (var process = VerifiedProcessHandle.Open((int)pid, false))
                        using (var current = Process.GetCurrentProcess()) {
                            string path = process.ImagePath;
                            long created = process.CreationTime;
                            if (process.IsAlive
                                && process.IsInSession(current.SessionId)
                                && Steam.IsClientExecutable(path)
                                && InstallationPath.Same(path, selectedClient)) {
                                // A running client with ActiveUser 0 counts as signed_out, but it
                                // still gets a session key.
                                result.State = account == 0 ? "signed_out" : "ready";
                                result.AccountId = account;
                                result.SteamId = LauncherSteamAccount.SteamIdFromAccount(account);
                                // Joins the lowercased canonical path, pid, creation time, session
                                // id and SteamId with '|', so a restart changes the key even when
                                // the pid is reused.
                                result.SessionKey = InstallationPath.Canonical(path).ToLowerInvariant() + "|" + pid + "|" + created + "|" + current.SessionId + "|" + result.SteamId;
                                if (includePersona && account != 0) {
                                    try {
                                        string login = Path.Combine(Path.GetDirectoryName(path), "config", "loginusers.vdf");
                                        // The persona file is read only when it is 2 MiB (2097152
                                        // bytes) or smaller; read or parse failures leave
                                        // PersonaName unset and do not change the state.
                                        if (File.Exists(login) && new FileInfo(login).Length <= 2097152)
                                            result.PersonaName = LauncherSteamAccount.PersonaFromVdf(File.ReadAllText(login), result.SteamId);
                                    } catch (IOException) { } catch (UnauthorizedAccessException) { } catch (FormatException) { }
                                }
                                // Re-reads liveness, creation time and both registry values after
                                // the slower persona read; any difference returns a bare changed
                                // result with no account data.
                                if (!process.IsAlive || process.CreationTime != created || LauncherSteamAccount.RegistryNumber(key.GetValue("pid")) != pid || LauncherSteamAccount.RegistryNumber(key.GetValue("ActiveUser")) != account)
                                    return new LauncherSteamAccount { ClientPath = selectedClient, State = "changed" };
                                return result;
                            }
                        }
                    }
                } catch (Exception exception) {
                    // Only these exception types are absorbed; they set the state to unavailable,
                    // and the loop goes on, so a later key can still return ready.
                    if (!(exception is Win32Exception) && !(exception is ArgumentException) && !(exception is IOException) && !(exception is UnauthorizedAccessException) && !(exception is System.Security.SecurityException) && !(exception is InvalidOperationException)) throw;
                    result = new LauncherSteamAccount { ClientPath = selectedClient, State = "unavailable" };
                }
            }
            return result;
        }
    }
}
