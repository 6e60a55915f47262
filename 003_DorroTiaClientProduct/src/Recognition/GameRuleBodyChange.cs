namespace DorroTia.Client.Product.Recognition;

/// <summary>One game-document body change.</summary>
public sealed record GameRuleBodyChange(string GameId, DorroTia.Rules.Core.GameRuleDocument Document, byte[]? Content = null);
