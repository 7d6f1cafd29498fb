using System;
using CynoVo.Services.Calculators;

namespace CynoVo.Models
{
    /// <summary>
    /// One saved "what if" — a kind of calculation, a name, and the inputs it was saved
    /// with. The result is never stored: <see cref="Run"/> derives it from the inputs.
    /// </summary>
    public class Scenario
    {
        public long Id { get; set; }
        public string Scope { get; set; } = "Personal";
        /// <summary>
        /// The key passed to CalculatorKinds and CalculatorCatalog; it picks which calculation Run
        /// performs.
        /// </summary>
        public string Kind { get; set; } = "";
        public string Name { get; set; } = "";

        /// <summary>The baseline a scenario is compared against.</summary>
        public bool IsBaseline { get; set; }

        /// <summary>
        /// Never null by default, so Run always has inputs to pass.
        /// </summary>
        public ScenarioInputs Inputs { get; set; } = new ScenarioInputs();
        public string Notes { get; set; } = "";
        public DateTime CreatedAt { get; set; } = DateTime.Now;

        public string KindLabel => CalculatorKinds.Label(Kind);

        /// <summary>
        /// Run the kind against today (or a given day) — the same derived projection the
        /// calculator screens show, never a stored one.
        /// </summary>
        public CalcResult Run(DateTime? today = null) =>
            CalculatorCatalog.Run(Kind, Inputs, today);
    }
}
