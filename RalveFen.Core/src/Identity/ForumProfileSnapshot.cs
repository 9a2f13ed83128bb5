using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace RalveFen.Core.Identity;

/// <summary>State of migrated statistics plus RalveFen-owned profile fields and legacy frontend compatibility media/contact rows.</summary>
public sealed class ForumProfileSnapshot
{public long Revision{get;init;}
/// <summary>
/// Fixed text keeps visibility, field values, media and legacy contacts out of logs. When JSON
/// omits them, the defaults below leave the snapshot hidden and empty.
/// </summary>
public override string ToString()=>"ForumProfileSnapshot(private fields omitted)";
/// <summary>Operator-approved disclosure marker (`open` or `hide`); absent fields hide for backward compatibility.</summary>
public string Visibility{get;init;}="hide";
/// <summary>Site-defined profile fields in display order.</summary>
public IReadOnlyList<ForumProfileFieldValue> Fields{get;init;}=[];
/// <summary>PHP frontend media metadata exported for read-only flutter-star-info parity.</summary>
public IReadOnlyList<ForumProfileMedia> Media{get;init;}=[];
/// <summary>Arbitrary stored acceptance contacts exposed only by the legacy contacts=at frontend path.</summary>
public IReadOnlyList<ForumLegacyContact> LegacyContacts{get;init;}=[];
}
