/*
 * Holds a forum MFA policy, checks its consistency and decides when enrollment is needed.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace RalveFen.Core.Identity;

public sealed record ForumMfaPolicy(int Version,bool Required,string Prompt,bool Available,bool TotpAvailable,string[] Areas)
{
/// <summary>
/// Rejects e.g. Required with prompt none, or TOTP without Available; Areas needs up to 64 unique
/// names of 1–120 ASCII letters, digits or underscores.
/// </summary>
public void Validate(){if(Version!=1||Prompt is not("none" or "immediate" or "access")||Required&&Prompt=="none"||TotpAvailable&&!Available||Areas==null||Areas.Length>64||Areas.Distinct(StringComparer.Ordinal).Count()!=Areas.Length||Areas.Any(x=>x==null||x.Length is<1 or >120||x.Any(c=>!char.IsAsciiLetterOrDigit(c)&&c!='_')))throw new InvalidDataException("Niepoprawna polityka MFA forum.");}
/// <summary>
/// Under the access prompt, area x needs enrollment only if Areas lists core_x.
/// </summary>
public bool NeedsEnrollment(string? area=null)=>Required&&Available&&(Prompt=="immediate"||area!=null&&Prompt=="access"&&Areas.Contains("core_"+area,StringComparer.Ordinal));
}
