/*
 * Records one protocol-handler query. Ready means the query succeeded and the handler file exists.
 * NeedsRepair covers one specific failure status or a named handler that is missing.
 * MatchesSelectedClient means a ready handler equals the client path, ignoring case.
 */
using System;
using Microsoft.Win32;

namespace SelreRa
{
    sealed class SteamProtocolState
    {
        internal readonly string Client;
        internal readonly string Scheme;
        internal readonly string Handler;
        internal readonly int QueryStatus;
        internal readonly bool NeedsRepair;
        internal readonly bool Ready;
        internal bool MatchesSelectedClient { get {
            return Ready && string.Equals(Handler, Client, StringComparison.OrdinalIgnoreCase);
        } }

        internal SteamProtocolState(string client, string scheme, int status, string handler, bool handlerExists)
        {
            Client = client;
            Scheme = scheme;
            QueryStatus = status;
            Handler = handler;
            NeedsRepair = status == unchecked((int)0x80070483) ||
                status == 0 && !string.IsNullOrWhiteSpace(handler) && !handlerExists;
            Ready = status == 0 && handlerExists;
        }
    }
}
