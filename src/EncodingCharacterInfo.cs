/*
 * Pairs an encoding character symbol with a text description of its role.
 */
namespace WelviRo;

public sealed record EncodingCharacterInfo(string Symbol, string Role);
