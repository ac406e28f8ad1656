/*
 * Contract for participant questions per event code. It covers templates held as EntityMetadata,
 * one person's question list, saving answers, pending and answered-status checks, and saving or
 * deleting templates.
 */
using EvmeVan.Core.Models;
using EvmeVan.Data.Entities;

namespace EvmeVan.Core.Services;

public interface IParticipantQuestionService
{
    Task<IReadOnlyList<EntityMetadata>> GetTemplatesAsync(string eventCode, CancellationToken ct = default);

    Task<IReadOnlyList<ParticipantQuestionItem>> GetQuestionsForParticipantAsync(string personId, string eventCode, CancellationToken ct = default);

    /// <summary>
    /// station is optional and defaults to null.
    /// </summary>
    Task SaveResponseAsync(ParticipantQuestionItem item, string personId, string eventCode, string? station = null, CancellationToken ct = default);

    Task<bool> HasPendingQuestionsAsync(string personId, string eventCode, CancellationToken ct = default);

    /// <summary>
    /// Answered status comes back as a read-only dictionary keyed by string.
    /// </summary>
    Task<IReadOnlyDictionary<string, QuestionAnsweredStatus>> GetAnsweredStatusAsync(string eventCode, CancellationToken ct = default);

    /// <summary>
    /// scope defaults to Person.
    /// </summary>
    Task<EntityMetadata> SaveTemplateAsync(EntityMetadata template, string eventCode, QuestionScope scope = QuestionScope.Person, CancellationToken ct = default);

    Task DeleteTemplateAsync(string templateId, CancellationToken ct = default);
}
