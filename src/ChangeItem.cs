/*
 * Immutable record pairing a change type with its text description.
 */
using System;
namespace WelviRo
{
    public record ChangeItem(ChangeType Type, string Description);
}
