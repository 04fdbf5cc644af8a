/*
 * Pairs a language code with the name shown for it.
 */
namespace GallaRia.Services;

public sealed record LanguageOption(string Code, string DisplayName);
