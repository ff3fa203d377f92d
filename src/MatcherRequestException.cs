/*
 * Holds the matchmaking client's shared types: an error that clamps its retry delay and screens
 * its server message when built, and plain holders for a reply and a player identity.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.CompilerServices;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using QRCoder;

namespace SelreRa {
  public sealed class MatcherRequestException : Exception {
    public readonly string Code; public readonly int Status; public readonly bool WriteOutcomeUnknown;
    public readonly int RetryAfterSeconds; public readonly string ServerMessage;
    /// <summary>
    /// The retry delay is clamped to 0..86400 seconds, so 100000 becomes 86400 and -5 becomes 0; a
    /// message that is null, over 512 characters or holds any control character becomes an empty
    /// string.
    /// </summary>
    public MatcherRequestException(string code,int status,bool uncertain,int retryAfterSeconds=0,string serverMessage=null):base(code){Code=code;Status=status;WriteOutcomeUnknown=uncertain;RetryAfterSeconds=Math.Max(0,Math.Min(86400,retryAfterSeconds));ServerMessage=serverMessage!=null&&serverMessage.Length<=512&&!serverMessage.Any(char.IsControl)?serverMessage:"";}
  }
  /// <summary>
  /// ServerTimeUtc is nullable, so a reply may carry no server time.
  /// </summary>
  public sealed class MatcherReply{public IDictionary<string,object> Data;public DateTime? ServerTimeUtc;internal int Epoch;}
  public sealed class MatcherIdentity{public string PlayerId,Name;public DateTime ExpiresUtc;}
}
