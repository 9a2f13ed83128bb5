/*
 * Projects approved event envelopes into one snapshot of a single market offer: terminal,
 * commodity and direction, for a given build and scope. Select narrows envelopes by terminal,
 * build, scope and offer. It then strips executed prices that lack strict local proof and picks
 * the best measurement for each field through SelectField. That ranking prefers fresh data, then
 * non-provider sources, then a caller preference, then the newest observation. Provider sources
 * (Uex, StarCitizenWiki) get looser build and scope matching but lose ranking ties to local data.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalveFen.Core.GameRecording;

public static class GameMarketProjection
{
    public static GameMarketFields Select(
        GameMarketOfferKey key,
        GameBuild build,
        GameMarketScope scope,
        DateTimeOffset asOf,
        GameMarketFreshness freshness,
        IEnumerable<GameEventEnvelope> approvedObservations,
        bool includeUnknownScope = false)
    {
        // Envelopes must match the terminal, build, scope, commodity and trade direction; the cast
        // after the type test cannot fail.
        var observations = approvedObservations.Where(item => item.Place?.Terminal?.CatalogId == key.TerminalId && MatchesBuild(item, build))
            .Where(item => MatchesScope(item, scope, includeUnknownScope))
            .Where(item => item.Payload is GameMarketObservation observation &&
                           observation.Commodity.CatalogId == key.CommodityId &&
                           observation.Direction == key.Direction)
            .Select(item => (Envelope: item, Observation: (GameMarketObservation)item.Payload!)).ToArray();
        // Keeps one entry per observation, with null where a price was missing or rejected;
        // SelectField later drops the nulls.
        var prices = observations.Select(item => EligiblePrice(item.Envelope, item.Observation.Price, build, scope)).ToArray();

        // Picks among prices of one kind only; null entries fail the kind comparison and drop out.
        GameMarketField<GamePrice>? Price(GamePriceKind kind)
        {
            return SelectField(prices.Where(price => price?.Value.Kind == kind), asOf, freshness.Price);
        }

        return new GameMarketFields(
            SelectField(prices, asOf, freshness.Price, price => price.Value.Kind == GamePriceKind.ExecutedUnitPrice),
            SelectField(observations.Select(item => item.Observation.StoreInventory), asOf, freshness.Quantity),
            SelectField(observations.Select(item => item.Observation.StoreCapacity), asOf, freshness.Quantity),
            SelectField(observations.Select(item => item.Observation.BuybackDemand), asOf, freshness.Quantity),
            SelectField(observations.Select(item => item.Observation.BoxSizesInScu), asOf, freshness.BoxSizes))
        {
            TerminalPrice = Price(GamePriceKind.TerminalOffer),
            ExecutedPrice = Price(GamePriceKind.ExecutedUnitPrice),
            ReferencePrice = Price(GamePriceKind.ReferenceValue)
        };
    }

    private static GameMarketField<T>? SelectField<T>(
        IEnumerable<GameMeasurement<T>?> fields,
        DateTimeOffset asOf,
        TimeSpan lifetime,
        Func<GameMeasurement<T>, bool>? preferred = null)
    {
        // Measurements dated after asOf are dropped; undated ones are kept but always count as
        // stale. Returns null when nothing remains.
        return fields.OfType<GameMeasurement<T>>()
            .Where(field => field.ObservedAt is null || field.ObservedAt <= asOf)
            .Select(field => new GameMarketField<T>(
                field,
                field.ObservedAt is not { } observed || asOf - observed > lifetime))
            .OrderBy(field => field.Stale)
            .ThenByDescending(field => !field.Stale && !IsProvider(field.Observation.Evidence.Source))
            .ThenByDescending(field => !field.Stale && (preferred?.Invoke(field.Observation) ?? false))
            .ThenByDescending(field => field.Observation.ObservedAt)
            .ThenByDescending(field => field.Observation.Evidence.Kind != GameEvidenceKind.ProviderEstimate)
            .FirstOrDefault();
    }

    private static GameMeasurement<GamePrice>? EligiblePrice(
        GameEventEnvelope item,
        GameMeasurement<GamePrice>? price,
        GameBuild build,
        GameMarketScope scope)
    {
        // Non-executed kinds, and a null price, pass through unchanged.
        if (price?.Value.Kind != GamePriceKind.ExecutedUnitPrice)
        {
            return price;
        }

        // An executed price counts only if it comes from local telemetry at a positive aUEC per
        // SCU. It needs two distinct, non-blank event IDs for the buy and sell. The requested
        // scope must have a shard and equal the envelope's, and the build's patch and positive
        // client build must match exactly.
        if (item.Source == GameEventSource.LocalTelemetry &&
            price is not null &&
            price.Value is { Auec: > 0m, PerUnit: GameCargoUnit.Scu } &&
            price.Evidence is
            {
                Source: GameEventSource.LocalTelemetry,
                Kind: GameEvidenceKind.CorrelatedTransaction,
                EventIds: [var buy, var sell]
            } &&
            !string.IsNullOrWhiteSpace(buy) &&
            !string.IsNullOrWhiteSpace(sell) &&
            buy != sell &&
            scope is { Shard.Length: > 0 } &&
            item.Place?.Scope == scope &&
            build is { Patch.Length: > 0, ClientBuild: > 0 } &&
            item.Build.Patch == build.Patch &&
            item.Build.ClientBuild == build.ClientBuild)
        {
            return price;
        }

        return null;
    }

    private static bool MatchesBuild(GameEventEnvelope item, GameBuild build)
    {
        // The channel must match ignoring case; a missing patch or client build on the envelope
        // acts as a wildcard.
        return string.Equals(item.Build.Channel, build.Channel, StringComparison.OrdinalIgnoreCase) &&
               (item.Build.Patch is null || item.Build.Patch == build.Patch) &&
               (item.Build.ClientBuild is null || item.Build.ClientBuild == build.ClientBuild) &&
               (IsProvider(item.Source) || item.Build.Patch is not null);
    }

    private static bool MatchesScope(
        GameEventEnvelope item,
        GameMarketScope requested,
        bool includeUnknownScope)
    {
        var observed = item.Place?.Scope;
        // An unscoped envelope, with no scope or with neither region nor shard, is accepted from
        // providers. From others it is accepted only when includeUnknownScope is set and the
        // request is unscoped too. A scoped envelope must equal the requested scope.
        return observed is null || observed.Region is null && observed.Shard is null
            ? (IsProvider(item.Source) || (includeUnknownScope &&
                                             (requested is null || requested.Region is null && requested.Shard is null)))
            : observed == requested;
    }

    private static bool IsProvider(GameEventSource source) =>
        source is GameEventSource.Uex or GameEventSource.StarCitizenWiki;
}
