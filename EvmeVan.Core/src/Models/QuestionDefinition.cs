/*
 * Enumerates question input kinds and the Person and Presentation scopes.
 */
namespace EvmeVan.Core.Models;

public enum QuestionKind
{
    Text,
    TextArea,
    YesNo,
    Choice,
    Accept
}

public enum QuestionScope
{
    Person,
    Presentation
}
