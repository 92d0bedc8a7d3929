/*
 * Supplies the English labels handed to RepoConfigLocalization.Start when the plugin loads: names
 * for two sections and for each setting, plus option names for the settings that take a choice.
 * Everything here is static text with no logic, so a maintainer changing it only has to keep the
 * keys consistent with each other. Each setting's Section value must equal one of the two section
 * keys listed at the top.
 */
using static RepoMods.Shared.RepoConfigLocalization;

namespace ShopkeeperRules;

/// <summary>The original English strings for the optional shared settings-menu package.</summary>
internal static class EnglishSettings
{
    /// <summary>
    /// Built once as a property initializer and returned as the same object on every read. Fifteen
    /// settings sit under Violations and eight under Discounts. The nine activity percent entries
    /// follow the same order as the activities in EnforcementPatches: gunfire, laser fire,
    /// explosives, staff use, melee on objects, drift and ram, object hits player, player hits, and
    /// held player struggle. They are followed by four warn stages and the shooting score.
    /// </summary>
    internal static Catalog Labels { get; } = new Catalog
    {
        Sections = new[]
        {
            new Translation { Key = "Violations", Label = "Shop Violations" },
            new Translation { Key = "Discounts", Label = "Item Discounts" },
        },
        Settings = new[]
        {
            new Setting
            {
                // MaxResponse, RefusedWeapon and RefusedItem are the only settings with Choices.
                // Each Translation key names one option and each Label is its display text. The
                // WarnAndShoot and DoNothing keys are spelled the same as the ResponseLimit
                // members that EnforcementRules checks.
                Section = "Violations",
                Key = "MaxResponse",
                Label = "Max Response",
                Choices = new[]
                {
                    new Translation { Key = "WarnAndShoot", Label = "Warn and Shoot" },
                    new Translation { Key = "WarnOnly", Label = "Warn Only" },
                    new Translation { Key = "DoNothing", Label = "Do Nothing" },
                },
            },
            new Setting
            {
                Section = "Violations",
                Key = "GunfirePercent",
                Label = "Gunfire %",
            },
            new Setting
            {
                Section = "Violations",
                Key = "LaserFirePercent",
                Label = "Laser Fire %",
            },
            new Setting
            {
                Section = "Violations",
                Key = "ExplosivesPercent",
                Label = "Explosives %",
            },
            new Setting
            {
                Section = "Violations",
                Key = "StaffUsePercent",
                Label = "Staff Use %",
            },
            new Setting
            {
                Section = "Violations",
                Key = "MeleeOnObjectsPercent",
                Label = "Melee on Objects %",
            },
            new Setting
            {
                Section = "Violations",
                Key = "DriftAndRamPercent",
                Label = "Drift & Ram %",
            },
            new Setting
            {
                Section = "Violations",
                Key = "ObjectHitsPlayerPercent",
                Label = "Object Hits Player %",
            },
            new Setting
            {
                Section = "Violations",
                Key = "PlayerHitsPercent",
                Label = "Player Hits %",
            },
            new Setting
            {
                Section = "Violations",
                Key = "HeldPlayerStrugglePercent",
                Label = "Held Player Struggle %",
            },
            new Setting
            {
                Section = "Violations",
                Key = "WarnStage1At",
                Label = "Warn Stage 1 At",
            },
            new Setting
            {
                Section = "Violations",
                Key = "WarnStage2At",
                Label = "Warn Stage 2 At",
            },
            new Setting
            {
                Section = "Violations",
                Key = "WarnStage3At",
                Label = "Warn Stage 3 At",
            },
            new Setting
            {
                Section = "Violations",
                Key = "WarnStage4At",
                Label = "Warn Stage 4 At",
            },
            new Setting
            {
                Section = "Violations",
                Key = "KeeperShootsAt",
                Label = "Keeper Shoots At",
            },
            new Setting
            {
                Section = "Discounts",
                Key = "AllowDiscounts",
                Label = "Allow Discounts",
            },
            new Setting
            {
                Section = "Discounts",
                Key = "TriesPerShop",
                Label = "Tries per Shop",
            },
            new Setting
            {
                Section = "Discounts",
                Key = "SuccessChancePercent",
                Label = "Success Chance %",
            },
            new Setting
            {
                Section = "Discounts",
                Key = "MinDiscountPercent",
                Label = "Min Discount %",
            },
            new Setting
            {
                Section = "Discounts",
                Key = "MaxDiscountPercent",
                Label = "Max Discount %",
            },
            new Setting
            {
                Section = "Discounts",
                Key = "MinDiscountK",
                Label = "Min Discount $K",
            },
            new Setting
            {
                Section = "Discounts",
                Key = "RefusedWeapon",
                Label = "Refused Weapon",
                Choices = new[]
                {
                    new Translation { Key = "MayAttack", Label = "May Attack" },
                    new Translation { Key = "NoAttack", Label = "No Attack" },
                },
            },
            new Setting
            {
                Section = "Discounts",
                Key = "RefusedItem",
                Label = "Refused Item",
                Choices = new[]
                {
                    new Translation { Key = "BreakLater", Label = "Break Later" },
                    new Translation { Key = "NoBreak", Label = "No Break" },
                },
            },
        },
    };
}
