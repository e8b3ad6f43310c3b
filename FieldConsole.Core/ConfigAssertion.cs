/*
 * Records one expected post-change check under a block header; the kind defaults to line.
 */
namespace FieldConsole.Core;

public sealed record ConfigAssertion(string Header, string Value = "", string Kind = "line");
