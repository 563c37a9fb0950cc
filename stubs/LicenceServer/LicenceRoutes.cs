/*
 * Stand-in for the vendor's licence server: activation and re-validation
 * (api/licence/activate, api/licence/revalidate), in the wire shape LicenceService reads
 * (camelCase JSON; a refusal is success=false with a reason and no licence). Always refuses.
 */
using Microsoft.AspNetCore.Http.HttpResults;

static class LicenceRoutes
{
    // The request bodies LicenceService posts.
    record ActivateRequest(string? LicenceId, string? ActivationSecret, Dictionary<string, string>? Fingerprint,
        string? MachineName, string? AppVersion);

    record RevalidateRequest(string? LicenceId, Dictionary<string, string>? Fingerprint, string? AppVersion);

    // The response envelope LicenceService reads.
    public record Refusal(bool Success, string Reason, object? Licence, int SeatsUsed, int SeatsTotal);

    /// <summary>A refusal in the server's response envelope: no licence, no seats.</summary>
    public static Ok<Refusal> Refuse(string reason) => TypedResults.Ok(new Refusal(false, reason, null, 0, 0));

    public static void MapLicenceRoutes(this IEndpointRouteBuilder app)
    {
        app.MapPost("api/licence/activate", (ActivateRequest r) =>
            Refuse(MissingPart(r.LicenceId, r.Fingerprint)
                   ?? $"Licence {r.LicenceId} cannot be activated on {r.MachineName ?? "this machine"}: "
                    + "this test server stands in for the vendor's licence server and issues no licences."));

        app.MapPost("api/licence/revalidate", (RevalidateRequest r) =>
            Refuse(MissingPart(r.LicenceId, r.Fingerprint)
                   ?? $"Licence {r.LicenceId} cannot be re-validated: "
                    + "this test server stands in for the vendor's licence server and confirms no licences."));
    }

    // What a request lacks before it could be looked at, or null when it is complete.
    static string? MissingPart(string? licenceId, Dictionary<string, string>? fingerprint)
        => string.IsNullOrWhiteSpace(licenceId) ? "The request names no licence ID."
         : fingerprint is null || fingerprint.Count == 0 ? "The request carries no machine fingerprint."
         : null;
}
