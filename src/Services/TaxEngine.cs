using System;
using System.Text.Json;
using CynoVo.Models;

namespace CynoVo.Services
{
    /// <summary>
    /// The user's tax settings. Rates are user INPUTS (current + your state), not
    /// built-in figures — tax law changes and rules differ, so every number the
    /// engine uses traces back to a field you set.
    /// </summary>
    public sealed record TaxProfile(string Filing, decimal StateRatePct, decimal ExtraDeductions,
                                    decimal Credits, decimal NonTaxableAnnual)
    {
        /// <summary>
        /// Defaults to a single filer with every rate and amount at zero, until the user enters
        /// their own.
        /// </summary>
        public static readonly TaxProfile Default =
            new(FilingStatus.Single, 0, 0, 0, 0);
    }

    public static class FilingStatus
    {
        public const string Single = "single";
        public const string MarriedJoint = "married-joint";
        public const string HeadOfHousehold = "head-of-household";

        /// <summary>
        /// When adding a status, update this list and Label together.
        /// </summary>
        public static readonly string[] All = { Single, MarriedJoint, HeadOfHousehold };

        /// <summary>
        /// Any unrecognised status, including null, falls back to the "Single" label.
        /// </summary>
        public static string Label(string status) => status switch
        {
            MarriedJoint => "Married filing jointly",
            HeadOfHousehold => "Head of household",
            _ => "Single",
        };
    }
}
