/*
 * Validates a server account-binding response and turns it into a ticket whose lifetime runs on a
 * local stopwatch. Parse checks the id, Steam id, status and identity source, derives the lifetime
 * from the response times, and requires a QR payload only for a pending ticket when includeCode is
 * true.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
namespace SelreRa{internal sealed class ElectronBindingTicket
{
	internal string Id,SteamId,State,Payload,IdentitySource;internal int PollSeconds;
	/// <summary>
	/// The stopwatch starts when the ticket is created, so expiry is measured from parse time on
	/// the local clock.
	/// </summary>
	private readonly Stopwatch age=Stopwatch.StartNew();
	private int lifetimeMilliseconds;
	internal bool Expired{get{return age.ElapsedMilliseconds>=lifetimeMilliseconds;}}
	internal int RemainingMilliseconds{get{return Math.Max(0,lifetimeMilliseconds-(int)Math.Min(int.MaxValue,age.ElapsedMilliseconds));}}
	/// <summary>
	/// Rounds up, so 1 ms left reads as 1 second, and it never goes below 0.
	/// </summary>
	internal int RemainingSeconds{get{return Math.Max(0,(int)Math.Ceiling((lifetimeMilliseconds-age.ElapsedMilliseconds)/1000.0));}}
	internal static ElectronBindingTicket Parse(IDictionary<string,object> data,string expectedSteamId,bool includeCode,long elapsedMilliseconds=0){
		var r=new ElectronBindingTicket{Id=Field(data,"transactionId"),SteamId=Field(data,"steamId"),State=Field(data,"status"),IdentitySource=Field(data,"identitySource"),Payload=Field(data,"qrPayload")};
		if(!Regex.IsMatch(r.Id,@"\A[A-Za-z0-9_-]{43}\z")||r.SteamId!=expectedSteamId||(r.State!="pending"&&r.State!="bound"&&r.State!="expired"&&r.State!="cancelled"||r.IdentitySource!="client-asserted-current-steam"&&r.IdentitySource!="steam-openid"))throw Invalid();
		DateTimeOffset now,expires;
		if(!DateTimeOffset.TryParse(Field(data,"serverTime"),CultureInfo.InvariantCulture,DateTimeStyles.None,out now)||!DateTimeOffset.TryParse(Field(data,"expiresAt"),CultureInfo.InvariantCulture,DateTimeStyles.None,out expires))throw Invalid();
		// Lifetime is expiresAt minus serverTime, both from the response. Over 120000 ms or a
		// negative elapsed value is rejected. For example, 90000 ms with elapsedMilliseconds 5000
		// leaves 85000.
		double lifetime=(expires-now).TotalMilliseconds;if(lifetime>120000||elapsedMilliseconds<0)throw Invalid();
		r.lifetimeMilliseconds=(int)Math.Max(0,lifetime-elapsedMilliseconds);
		// NumberStyles.None rejects signs and spaces, and the value must be 2 to 30.
		int seconds;if(!int.TryParse(Field(data,"pollAfterSeconds"),NumberStyles.None,CultureInfo.InvariantCulture,out seconds)||seconds<2||seconds>30)throw Invalid();
		r.PollSeconds=seconds;
		// A pending ticket with includeCode must not already be expired, and its payload must
		// embed the same id, a dot and 43 more id characters. Every other case requires an empty
		// payload.
		if(r.State=="pending"&&includeCode!=false){if(r.Expired||!Regex.IsMatch(r.Payload,@"\Adota66:bind:v1:"+r.Id+@"\.[A-Za-z0-9_-]{43}\z"))throw Invalid();}else if(r.Payload.Length!=0)throw Invalid();
		return r;
	}
	/// <summary>
	/// A null dictionary, a missing key or a null value all yield an empty string.
	/// </summary>
	private static string Field(IDictionary<string,object> data,string key){object value;return data==null||!data.TryGetValue(key,out value)||value==null?"":Convert.ToString(value,CultureInfo.InvariantCulture);}
	private static Exception Invalid(){return new InvalidDataException("Invalid account binding response");}
}}
