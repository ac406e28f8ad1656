using System.Collections.Generic;

namespace EvmeVan.Core.Models;

/// <summary>
/// A single force-choice option offered by a 'choice' question.
/// Details marks an option whose selection reveals a details box.
/// </summary>
public class QuestionChoice
{
    public string Label { get; set; } = string.Empty;
    public bool Details { get; set; }
}

/// <summary>
/// Type holds one of the constants below; any other value, including a mistyped one, is handled as
/// a text question by Kind.
/// </summary>
public class QuestionConfig
{
    public const string TypeYesNo  = "yesno";
    public const string TypeAccept = "accept";
    public const string TypeChoice = "choice";   
    public const string TypeText   = "text";

    public string Type { get; set; } = TypeText;
    public bool DetailsOnYes { get; set; }
    public bool DetailsOnNo { get; set; }
    public bool RequireSignature { get; set; }
    /// <summary>
    /// Choices are used only when the type is "choice"; an option's label is compared with the
    /// saved response exactly.
    /// </summary>
    public List<QuestionChoice> Choices { get; set; } = new();

    public QuestionKind Kind => this.Type switch
    {
        TypeYesNo  => QuestionKind.YesNo,
        TypeAccept => QuestionKind.Accept,
        TypeChoice => QuestionKind.Choice,
        _          => QuestionKind.TextArea,
    };
}
