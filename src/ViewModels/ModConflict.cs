/*
 * Pairs a mod with another mod it conflicts with and the catalog rule that links them, all fixed
 * at construction and read-only afterwards.
 */
using System.Windows;
using System.Windows.Threading;
using Calvomex.ModManager.Services;
using Calvomex.ModManager.Services.Catalog;
using Microsoft.Win32;
using Microsoft.VisualBasic.FileIO;

namespace Calvomex.ModManager.ViewModels;

public class ModConflict
{
    public ModConflict(ModItem mod, ModItem other, CatalogConflictRule rule)
    {
        Mod = mod;
        Other = other;
        Rule = rule;
    }

    public ModItem Mod { get; }
    public ModItem Other { get; }
    public CatalogConflictRule Rule { get; }
}
