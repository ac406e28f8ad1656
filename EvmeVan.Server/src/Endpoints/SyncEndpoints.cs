/*
 * Exposes the hub's sync routes: listing events, subscribing or unsubscribing a server to an
 * event, and checking whether an event code exists. Subscribe first looks up the server and event
 * pair, so only a missing or inactive assignment reaches the assignment call, and validation
 * failures from that call become 400 responses.
 */
using EvmeVan.Core.DTOs;
using EvmeVan.Core.Services;
using FluentValidation;

namespace EvmeVan.Server.Endpoints;

/// <summary>
/// The hub side of CloudHubClient: event list, event subscription of a server, event-code check.
/// </summary>
public static class SyncEndpoints
{
    public static void MapSyncEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/api/sync/events", async (IEventService events, CancellationToken ct) => await events.GetAllAsync(ct));

        // Subscribing again while subscribed answers with the existing assignment.
        app.MapPost("/api/sync/subscribe", async (SubscribeRequest request, IServerEventAssignmentService assignments, CancellationToken ct) =>
        {
            // Null codes are passed to the lookup as empty strings rather than null.
            var existing = await assignments.GetByServerAndEventAsync(request.ServerCode ?? "", request.EventCode ?? "", ct);
            // An assignment that exists but is inactive is not returned here; it falls through to
            // a fresh assignment call.
            if (existing is { IsActive: true })
                return Results.Ok(existing);

            try
            {
                // A missing role defaults to Primary.
                return Results.Ok(await assignments.AssignServerToEventAsync(request.ServerCode!, request.EventCode!,
                    request.Role ?? "Primary", cancellationToken: ct));
            }
            catch (ValidationException ex)
            {
                // Only FluentValidation failures become 400 with the message in an error field;
                // any other exception leaves the handler.
                return Results.BadRequest(new { error = ex.Message });
            }
        });

        // The service's boolean result picks the status: true gives 200 with no body, false gives
        // 404.
        app.MapPost("/api/sync/unsubscribe", async (UnsubscribeRequest request, IServerEventAssignmentService assignments, CancellationToken ct) =>
            await assignments.UnassignServerFromEventAsync(request.ServerCode ?? "", request.EventCode ?? "", cancellationToken: ct)
                ? Results.Ok()
                : Results.NotFound());

        // Answers with an object holding one field, exists, for the code taken from the query
        // string.
        app.MapGet("/api/sync/check-event-code", async (string code, IEventService events, CancellationToken ct) =>
            new { exists = await events.EventCodeExistsAsync(code, cancellationToken: ct) });
    }
}
