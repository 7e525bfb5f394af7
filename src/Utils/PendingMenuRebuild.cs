/*
 * Keeps the set of host applications awaiting a menu rebuild as one registry string, which every
 * call reads and rewrites in full. Each public method takes SyncRoot, reads the set, changes it
 * and writes it back only when it changed.
 */
namespace rensaRen.Utils;

using Enums;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The list of host applications for which the LanleTro menu has to be rebuilt on the next host application start.
/// The flags are stored in the registry, so they survive AutoUpdater restarts and make it possible
/// to rebuild the menu of the host applications, which were closed during the update/installation.
/// </summary>
internal static class PendingMenuRebuild
{
    /// <summary>
    /// The value lives at the application key's AutoUpdater\PendingMenuRebuild, as product names
    /// joined by ';'.
    /// </summary>
    private const string SubKey = "AutoUpdater";
    private const string ValueName = "PendingMenuRebuild";
    private const char Separator = ';';
    /// <summary>
    /// The lock serialises callers in this process only; it does not cover other processes writing
    /// the same value.
    /// </summary>
    private static readonly object SyncRoot = new();

    /// <summary>
    /// The host applications, for which the LanleTro menu can be rebuilt
    /// </summary>
    public static IReadOnlyList<ProductFor> MenuProducts { get; } =
        new List<ProductFor>
        {
            ProductFor.AutoCAD,
            ProductFor.Revit,
            ProductFor.nanoCAD
        };

    /// <summary>
    /// Gets the host applications, for which the LanleTro menu rebuild was requested
    /// </summary>
    public static HashSet<ProductFor> Get()
    {
        lock (SyncRoot)
        {
            return Read();
        }
    }

    /// <summary>
    /// Adds the host applications, for which the LanleTro menu rebuild is required on the next host application start
    /// </summary>
    public static void Add(IEnumerable<ProductFor> products)
    {
        lock (SyncRoot)
        {
            var current = Read();
            var changed = false;
            // Products outside MenuProducts are dropped, and HashSet.Add returns false for
            // products already present, so a call that adds nothing writes nothing.
            foreach (var product in products.Where(p => MenuProducts.Contains(p)))
            {
                changed |= current.Add(product);
            }

            if (changed)
                Write(current);
        }
    }

    /// <summary>
    /// Removes the specified host application from the list
    /// </summary>
    public static void Remove(ProductFor product)
    {
        lock (SyncRoot)
        {
            var current = Read();
            if (!current.Remove(product))
                return;
            Write(current);
        }
    }

    /// <summary>
    /// Clears the list
    /// </summary>
    public static void Clear()
    {
        lock (SyncRoot)
        {
            // Writes an empty string only when something was stored.
            if (Read().Count == 0)
                return;
            Write(new HashSet<ProductFor>());
        }
    }

    private static HashSet<ProductFor> Read()
    {
        var result = new HashSet<ProductFor>();
        try
        {
            var value = RegistryUtils.GetValue(SubKey, ValueName);
            // Example: "A; ;Junk;A" splits into "A", " ", "Junk" and "A"; the blank trims to empty
            // and fails to parse, "Junk" fails, and the repeated A collapses, leaving {A} when A
            // is a menu product. Parsing is case-sensitive, and numeric text parses to the enum
            // value with that number.
            foreach (var item in value.Split(new[] { Separator }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (Enum.TryParse(item.Trim(), out ProductFor product) && MenuProducts.Contains(product))
                {
                    result.Add(product);
                }
            }
        }
        catch (Exception exception)
        {
            // A read failure is logged and returns an empty set, so a following Add would then
            // write only the new products.
            LocalLogger.Add($"ERROR reading pending menu rebuild flags: {exception.GetType().Name}: {exception.Message}");
        }

        return result;
    }

    private static void Write(HashSet<ProductFor> products)
    {
        try
        {
            // The output follows MenuProducts order rather than set order, so the stored text is
            // stable; a set holding the third and first products writes the first, then the third.
            var value = string.Join(Separator.ToString(), MenuProducts.Where(products.Contains));
            RegistryUtils.SetValue(SubKey, ValueName, value);
        }
        catch (Exception exception)
        {
            // Write failures are logged and swallowed, and callers are not told that the flags
            // were not saved.
            LocalLogger.Add($"ERROR writing pending menu rebuild flags: {exception.GetType().Name}: {exception.Message}");
        }
    }
}
