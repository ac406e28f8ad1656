using EvmeVan.Core.DTOs;

namespace EvmeVan.Core.Services;

/// <summary>
/// Question completion state: number of questions answered out of the total.
/// </summary>
public record QuestionAnsweredStatus(int Answered, int Total)
{
    /// <summary>
    /// Zero total is never complete; for example 0 of 0 is false, 3 of 3 is true.
    /// </summary>
    public bool AllAnswered => Total > 0 && Answered >= Total;
}
