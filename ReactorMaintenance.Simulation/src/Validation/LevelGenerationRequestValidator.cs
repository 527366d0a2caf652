/*
 * Checks a level generation request and collects every broken rule into one report, rather than
 * stopping at the first failure. Validate runs four independent checks in a fixed order, and each
 * one appends its messages to a shared list. The report therefore groups errors as scalar fields,
 * then systems, then consumer counts, then reactor connections. An empty error list means the
 * request passed.
 */
namespace ReactorMaintenance.Simulation
{
    public sealed class LevelGenerationRequestValidator
    {
        public ValidationReport Validate(LevelGenerationRequest request)
        {
            var errors = new List<ValidationIssue>();

            ValidateScalarFields(request, errors);
            ValidateSystems(request, errors);
            ValidateConsumerCounts(request, errors);
            ValidateReactorConnections(request, errors);

            return new ValidationReport
            {
                Errors = errors
            };
        }

        private static void ValidateScalarFields(LevelGenerationRequest request, List<ValidationIssue> errors)
        {
            if (string.IsNullOrWhiteSpace(request.DisplayName))
                errors.Add(new ValidationIssue("Generation display name is required."));

            // The minimum is read from Balancing.Current on every call, and a size exactly equal
            // to it passes.
            if (request.MaxWidth < Balancing.Current.MinimumLevelSize)
                errors.Add(new ValidationIssue("Maximum generation width is below the minimum level size."));

            if (request.MaxHeight < Balancing.Current.MinimumLevelSize)
                errors.Add(new ValidationIssue("Maximum generation height is below the minimum level size."));

            if (request.SolverDepthLimit <= 0)
                errors.Add(new ValidationIssue("Solver depth limit must be positive."));

            if (request.MaxAttempts <= 0)
                errors.Add(new ValidationIssue("Maximum generation attempts must be positive."));
        }

        private static void ValidateSystems(LevelGenerationRequest request, List<ValidationIssue> errors)
        {
            if (request.InvolvedSystems.Count == 0)
                errors.Add(new ValidationIssue("Generation request must involve at least one carrier system."));

            // Duplicates are found by comparing the distinct count with the full count. For
            // example, listing one carrier twice gives 1 against 2 and adds a single error, no
            // matter how many repeats there are.
            if (request.InvolvedSystems.Distinct().Count() != request.InvolvedSystems.Count)
                errors.Add(new ValidationIssue("Involved systems must be unique."));

            if (request.ReactorConnectedCarriers.Distinct().Count() != request.ReactorConnectedCarriers.Count)
                errors.Add(new ValidationIssue("Reactor-connected carriers must be unique."));
        }

        private static void ValidateConsumerCounts(LevelGenerationRequest request, List<ValidationIssue> errors)
        {
            // Every carrier type is checked, not only the involved ones, so counts given for an
            // uninvolved carrier are still caught. One carrier can add several errors: an involved
            // carrier with 0 available and 2 required reports both the missing-consumer error and
            // the exceeding error.
            foreach (var carrier in Enum.GetValues<ECarrierType>())
            {
                var available = request.AvailableConsumers.CountFor(carrier);
                var required = request.RequiredConsumers.CountFor(carrier);
                var involved = request.InvolvedSystems.Contains(carrier);

                if (available < 0 || required < 0)
                    errors.Add(new ValidationIssue($"{carrier} consumer counts cannot be negative."));

                if (!involved && (available > 0 || required > 0))
                    errors.Add(new ValidationIssue($"{carrier} consumer counts require that carrier to be involved."));

                if (involved && available <= 0)
                    errors.Add(new ValidationIssue($"{carrier} generation requires at least one available consumer."));

                if (required > available)
                    errors.Add(new ValidationIssue($"{carrier} required consumers cannot exceed available consumers."));
            }
        }

        private static void ValidateReactorConnections(LevelGenerationRequest request, List<ValidationIssue> errors)
        {
            // Each listed carrier must also appear in InvolvedSystems. An uninvolved carrier
            // listed twice adds this message twice, on top of the uniqueness error from
            // ValidateSystems.
            foreach (var carrier in request.ReactorConnectedCarriers)
            {
                if (!request.InvolvedSystems.Contains(carrier))
                    errors.Add(new ValidationIssue($"{carrier} reactor connection requires that carrier to be involved."));
            }
        }
    }
}
