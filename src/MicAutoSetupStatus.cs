/*
 * Immutable record describing auto-setup progress and outcome, compared by value, carrying current
 * phase, step timing, prompts, result, error and stage collections.
 */
using System.Collections.Generic;

namespace PribeZa;

public sealed record MicAutoSetupStatus(
    MicAutoSetupPhase Phase,
    MicAutoSetupStep? Step,
    double StepSeconds,
    double StepElapsed,
    string Prompt,
    string Issue,
    int Attempt,
    MicAutoSetupStyle Style,
    MicAutoSetupResult Result,
    string Error,
    bool PreviewAfter,
    IReadOnlyCollection<MicAutoSetupStage> Adopted,
    IReadOnlyCollection<MicAutoSetupStage> HandEdited);
