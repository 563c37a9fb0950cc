/*
 * Stand-in for the vendor's licence server: the shop log-in (api/shop/login/start,
 * api/shop/login/verify), putting a shop's licence on a computer (api/shop/licence/use) and
 * redeeming a purchase code (api/coupon/redeem), in the wire shape the desktop's ShopLogin and
 * CouponActivation read (the activation envelope: success, reason, licence). This server knows no
 * shop, sends no code, holds no log-in and sells no purchase code, so it refuses every request, with
 * the reason.
 */
static class ShopRoutes
{
    // The request bodies the desktop posts.
    record StartRequest(string? Contact);

    record VerifyRequest(string? Contact, string? Code);

    record UseRequest(string? LicenceId, string? MachineCode);

    record CouponRequest(string? Coupon, string? Phone, string? CompanyName, string? MachineCode, string? AppVersion);

    public static void MapShopRoutes(this IEndpointRouteBuilder app)
    {
        app.MapPost("api/shop/login/start", (StartRequest r) => LicenceRoutes.Refuse(
            Missing(r.Contact, "Enter the phone number or email the shop registered with.")
            ?? $"No shop is registered with {r.Contact}: this test server stands in for the vendor's licence server and sends no log-in codes."));

        app.MapPost("api/shop/login/verify", (VerifyRequest r) => LicenceRoutes.Refuse(
            Missing(r.Contact, "Enter the phone number or email the shop registered with.")
            ?? Missing(r.Code, "Enter the code that was sent to you.")
            ?? $"The code {r.Code} was not sent to {r.Contact}: this test server stands in for the vendor's licence server and sends no log-in codes."));

        app.MapPost("api/shop/licence/use", (HttpRequest http, UseRequest r) => LicenceRoutes.Refuse(
            (http.Headers.Authorization.ToString().StartsWith("Bearer ") ? null : "The request carries no log-in.")
            ?? Missing(r.LicenceId, "The request names no licence ID.")
            ?? $"This log-in is not known, so licence {r.LicenceId} cannot be put on this computer: this test server stands in for the vendor's licence server and holds no log-ins."));

        app.MapPost("api/coupon/redeem", (CouponRequest r) => LicenceRoutes.Refuse(
            Missing(r.Coupon, "Enter the purchase code.")
            ?? Missing(r.CompanyName, "The request names no company.")
            ?? $"The purchase code {r.Coupon} is not known: this test server stands in for the vendor's licence server and sells no purchase codes."));
    }

    // The sentence for a blank part of the request, or null when it is given.
    static string? Missing(string? value, string sentence) => string.IsNullOrWhiteSpace(value) ? sentence : null;
}
