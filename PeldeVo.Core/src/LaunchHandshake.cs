/*
 * Creates a one-time launch token and a set of session-local named events built from it, so that a
 * second process given the token on its command line can open the same events and signal them. The
 * constructor either generates 16 random bytes as 32 lowercase hex characters or accepts a
 * caller's token. It creates the token event first and throws if that name already exists.
 * WaitForHandshake blocks until the ready, ack or legacy ack event is signaled or the timeout
 * passes, then always disposes the ticket, so each ticket supports one wait. LaunchTicketManager
 * checks token format and pulls a token out of a command line that uses either prefix.
 */
using System;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;

namespace PeldeVo.Core
{
    /// <summary>
    /// 啟動握手協議 (Launch Handshake Protocol) ticket with legacy -sklaunch compatibility.
    /// </summary>
    public sealed class LaunchTicket : IDisposable
    {
        /// <summary>
        /// Argument and LegacyArgument put the token after these prefixes, and the extraction regex
        /// accepts either prefix in any letter case.
        /// </summary>
        public const string FenvotixLaunchPrefix = "-koplaunch=";
        public const string SkLaunchPrefix = "-sklaunch=";

        /// <summary>
        /// The two token events start signaled, while the ready and ack events start unsignaled and
        /// are the only ones WaitForHandshake waits on.
        /// </summary>
        private readonly EventWaitHandle _tokenEvent;
        private readonly EventWaitHandle _legacyTokenEvent;
        private readonly EventWaitHandle _readyEvent;
        private readonly EventWaitHandle _ackEvent;
        private readonly EventWaitHandle _legacyAckEvent;
        /// <summary>
        /// Stays 0 until Dispose swaps it to 1, so teardown runs once even when WaitForHandshake's
        /// finally block and a caller both dispose.
        /// </summary>
        private int _disposed;

        public string Token { get; private set; }
        public string Argument { get { return FenvotixLaunchPrefix + Token; } }
        public string LegacyArgument { get { return SkLaunchPrefix + Token; } }
        /// <summary>
        /// For a given token, every event name differs only by prefix or by the "_ack" suffix, so
        /// both sides can derive every name from the token alone.
        /// </summary>
        public string TokenEventName { get { return "Local\\FenvotixLaunch_" + Token; } }
        public string ReadyEventName { get { return "Local\\FenvotixLaunchReady_" + Token; } }
        public string AckEventName { get { return "Local\\FenvotixLaunch_" + Token + "_ack"; } }
        public string LegacyTokenEventName { get { return "Local\\SKLaunch_" + Token; } }
        public string LegacyAckEventName { get { return "Local\\SKLaunch_" + Token + "_ack"; } }
        public bool IsDisposed { get { return _disposed != 0; } }

        public LaunchTicket(string customToken = null)
        {
            if (string.IsNullOrEmpty(customToken))
            {
                // BitConverter.ToString turns 16 bytes into 47 characters such as "AB-CD-…", and
                // dropping the dashes leaves 32 hex characters, which is the length IsValidToken
                // requires.
                byte[] bytes = new byte[16];
                using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                {
                    rng.GetBytes(bytes);
                }
                Token = BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
            }
            else
            {
                if (!LaunchTicketManager.IsValidToken(customToken))
                {
                    throw new ArgumentException("Invalid launch token format; expected 32 hex chars: " + customToken, "customToken");
                }
                // The token is lowercased so it and the event names match those derived from
                // ExtractToken, which also lowercases.
                Token = customToken.ToLowerInvariant();
            }

            bool tokenCreated;
            // If createdNew is false, the name is already held, for example by a live ticket with
            // the same custom token, and Dispose releases this handle before the throw.
            _tokenEvent = new EventWaitHandle(initialState: true, mode: EventResetMode.AutoReset, name: TokenEventName, createdNew: out tokenCreated);
            if (!tokenCreated)
            {
                Dispose();
                throw new LaunchHandshakeException("Token event collision or re-use detected: " + TokenEventName, Token);
            }

            bool legacyTokenCreated;
            _legacyTokenEvent = new EventWaitHandle(initialState: true, mode: EventResetMode.AutoReset, name: LegacyTokenEventName, createdNew: out legacyTokenCreated);

            bool ignored;
            // The createdNew result is discarded for these events, so an event that already exists
            // is opened rather than rejected.
            _readyEvent = new EventWaitHandle(initialState: false, mode: EventResetMode.AutoReset, name: ReadyEventName, createdNew: out ignored);
            _ackEvent = new EventWaitHandle(initialState: false, mode: EventResetMode.AutoReset, name: AckEventName, createdNew: out ignored);
            _legacyAckEvent = new EventWaitHandle(initialState: false, mode: EventResetMode.AutoReset, name: LegacyAckEventName, createdNew: out ignored);
        }

        public bool WaitForHandshake(TimeSpan timeout)
        {
            // After any earlier wait or Dispose, this returns false without waiting.
            if (IsDisposed) return false;
            try 
            {
                // WaitAny returns the index of the first signaled handle, or WaitTimeout, so a
                // signal on any of the three counts as success; auto-reset clears the event it
                // consumed.
                return WaitHandle.WaitAny(new WaitHandle[] { _readyEvent, _ackEvent, _legacyAckEvent }, timeout) != WaitHandle.WaitTimeout;
            }
            finally 
            {
                // The finally block releases the named events after a signal, a timeout or an
                // exception alike.
                Dispose();
            }
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                // Each handle is disposed in its own try so one failure does not skip the rest;
                // fields are null when the constructor threw before creating them.
                try { if (_tokenEvent != null) _tokenEvent.Dispose(); } catch { }
                try { if (_legacyTokenEvent != null) _legacyTokenEvent.Dispose(); } catch { }
                try { if (_readyEvent != null) _readyEvent.Dispose(); } catch { }
                try { if (_ackEvent != null) _ackEvent.Dispose(); } catch { }
                try { if (_legacyAckEvent != null) _legacyAckEvent.Dispose(); } catch { }
            }
        }
    }

    public static class LaunchTicketManager
    {
        public static readonly TimeSpan DefaultHandshakeTimeout = TimeSpan.FromSeconds(15);
        /// <summary>
        /// The pattern needs exactly 32 hex digits followed by whitespace, end of input or a double
        /// quote, so a 33-digit run fails at that spot. Only the first match is used.
        /// </summary>
        private static readonly Regex TokenRegex = new Regex(@"(?:-koplaunch|-sklaunch)=([0-9a-fA-F]{32})(?:\s|$|"")", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static LaunchTicket CreateTicket(string customToken = null)
        {
            return new LaunchTicket(customToken);
        }

        public static bool IsValidToken(string token)
        {
            // Upper and lower case hex digits both pass; the callers lowercase the token
            // afterwards.
            if (string.IsNullOrEmpty(token) || token.Length != 32) return false;
            for (int i = 0; i < token.Length; i++)
            {
                char c = token[i];
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F')))
                {
                    return false;
                }
            }
            return true;
        }

        public static string ExtractToken(string commandLine)
        {
            if (string.IsNullOrEmpty(commandLine)) return null;
            Match m = TokenRegex.Match(commandLine);
            if (m.Success && m.Groups.Count > 1)
            {
                // Group 1 holds only the hex digits, without the prefix or the trailing delimiter.
                return m.Groups[1].Value.ToLowerInvariant();
            }
            return null;
        }
    }
}
