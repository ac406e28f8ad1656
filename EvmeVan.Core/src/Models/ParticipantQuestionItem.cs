using System.Linq;
using EvmeVan.Core.Enums;

using EvmeVan.Data.Entities;

namespace EvmeVan.Core.Models;

/// <summary>
/// A single question resolved for a participant, ready to be serialised
/// into the participant portal JSON.
///
/// Bundles everything the portal client needs to render one card:
/// the stored question row with the participant's saved response,
/// and the question config giving choice lists and detail settings.
/// </summary>
public class ParticipantQuestionItem
{
    /// <summary>
    /// Row must be set before WantsDetails or IsAnswered is read; the null! default would fail
    /// there otherwise.
    /// </summary>
    public EntityMetadata Row            { get; set; } = null!;   // .Response, .Accepted
    public string?        TemplateId     { get; set; }
    public bool           HasExistingResponse { get; set; }
    public QuestionKind   Kind           { get; set; }
    public EntityMetadataType  Category        { get; set; }
    public QuestionScope  Scope          { get; set; }
    public string?        PresentationId { get; set; }
    public string?        PresentationTitle { get; set; }
            
    /// <summary>
    /// For yes/no, Accepted is 1 for yes and 0 for no; null, or any other value, never asks for
    /// details.
    /// </summary>
    public bool WantsDetails => Kind switch
    {
        QuestionKind.YesNo =>
            (Row.Accepted == 1 && Config.DetailsOnYes)
            || (Row.Accepted == 0 && Config.DetailsOnNo),
        QuestionKind.Choice =>
            !string.IsNullOrEmpty(Row.Response) &&
            Config.Choices.Any(c => c.Details && c.Label == Row.Response),
        _ => false,
    };

    /// <summary>
    /// An accept question counts as answered only when Accepted is 1; for other kinds any non-blank
    /// response or any Accepted value, including 0, counts.
    /// </summary>
    public bool IsAnswered => Kind switch
    {
        QuestionKind.Accept => Row.Accepted == 1,
        _ => !string.IsNullOrWhiteSpace(Row.Response) || Row.Accepted is not null
    };

    // Question settings (type, detail boxes, choices)
    public QuestionConfig Config { get; set; } = new();
}
