namespace QuareVo.ChatUI.Core.Usage;

using System;
using System.Collections.Generic;

/// <summary>Per-provider usage roll-up: token counts, cost, and the wall-clock time the provider spent answering.</summary>
public sealed record ProviderUsage(string Provider, long InputTokens, long OutputTokens, double CostUsd, int Turns, TimeSpan Time);

/// <summary>The current usage snapshot — all-time totals plus the same totals for just this session — per provider.</summary>
public sealed record UsageSnapshot(IReadOnlyList<ProviderUsage> AllTime, IReadOnlyList<ProviderUsage> Session, double AllTimeCost, double SessionCost);
