/*
 * One exchange with the self-update server as IUpdateTransport carries it: the request names the
 * address and, for a resumed download, the byte offset and how many bytes to take; the response
 * carries the status, the body, the full length of the resource and any Retry-After delay.
 */
using System;

namespace SelreRa
{
    public sealed class UpdateRequest { public Uri Address; public long Offset; public int MaximumBytes; }
    /// <summary>
    /// Length is the whole resource's size when the server states it, otherwise -1;
    /// RetryAfterSeconds is 0 when the reply has no Retry-After.
    /// </summary>
    public sealed class UpdateResponse { public int Status; public byte[] Body; public long Length = -1; public int RetryAfterSeconds; }
}
