/*
 * Holds the current license state, starting at level FREE with "null" placeholders.
 * set_license_token replaces that state when it receives a JWT that passes signature, issuer,
 * audience and lifetime checks against the embedded EC public key. After validation the token's
 * claims fill the issued-to, type and expiry fields, and the type alone decides the level. An
 * extension method reads the PEM key into an ECDsa instance for that check.
 */
using Microsoft.IdentityModel.Tokens;
using Microsoft.IdentityModel.JsonWebTokens;
using System.Diagnostics;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;

namespace scarecrow_core;

public class LicenseManager
{
    /// <summary>
    /// These fields change only together, inside set_license_token after validation passes; a
    /// rejected token leaves all of them as they were.
    /// </summary>
    private string LICENSE_TOKEN;
    private string SCARECROW_LICENSE_LEVEL;
    private DateTime license_expiry_date;
    private string LICENSE_ISSUED_TO;
    private string LICENSE_TYPE;

    private static string license_public_key =
@" -----BEGIN PUBLIC KEY-----
        MHYwEAYHKoZIzj0CAQYFK4EEACIDYgAEG7vGiQYLiNSUlQ6ExPm1zvAxDzvLyZsg
        IDCJ0L3Bw92YovPKY21zm6vyvCB8RYtGAhlx5i0x3B5PJrtFWsBTnrNezf+UZptk
        Lgnk4NVvatmB/gbuje0XWL2UuA3CbdO6
        -----END PUBLIC KEY-----";

    public LicenseManager()
    {
        LICENSE_TOKEN = "null";
        SCARECROW_LICENSE_LEVEL = "FREE";
        LICENSE_ISSUED_TO = "null";
        LICENSE_TYPE = "null";
    }

    public string get_public_key() 
    { 
        return license_public_key; 
    }
    public string get_license_level() 
    {
        return SCARECROW_LICENSE_LEVEL;
    }
    public string get_license_issued_to()
    {
        return LICENSE_ISSUED_TO;
    }
    public string get_license_type()
    {
        return LICENSE_TYPE;
    }
    public string get_license_token() 
    { 
        return LICENSE_TOKEN; 
    }

    /// <summary>
    /// Parses the token first, so a string that is not shaped like a JWT throws from
    /// ReadJsonWebToken before validation runs. An invalid token raises an exception rather than
    /// returning a status.
    /// </summary>
    public void set_license_token(string new_license_token)
    { 
        var handler = new JsonWebTokenHandler();

        JsonWebToken jwt = handler.ReadJsonWebToken(new_license_token);

        //Is token signed correctly
        var valid_task = is_jwt_valid(new_license_token);
        // Blocks the calling thread on the async validation, because this setter is synchronous.
        valid_task.Wait();

        if (valid_task.Result == false)
        {
            Trace.WriteLine("License entered is invalid.", "error");
            throw new Exception("Scarecrow Lisence is invalid.");
        }

        // exp, iat and nbf hold Unix seconds; for example, a value of 86400 converts to exactly
        // one day after the Unix epoch, in UTC.
        DateTime token_expiry = 
            DateTimeOffset.FromUnixTimeSeconds(long.Parse(jwt.GetClaim("exp").Value.ToString())).UtcDateTime;
        DateTime issue_date =
            DateTimeOffset.FromUnixTimeSeconds(long.Parse(jwt.GetClaim("iat").Value.ToString())).UtcDateTime;
        DateTime goodafter_date =
            DateTimeOffset.FromUnixTimeSeconds(long.Parse(jwt.GetClaim("nbf").Value.ToString())).UtcDateTime;

        //Is token the appropriate type? 
        Claim license_type = jwt.GetClaim("license_type");
        Claim issued_to = jwt.GetClaim("issued_to");

        license_expiry_date = token_expiry;
        LICENSE_ISSUED_TO = issued_to.Value.ToString();
        LICENSE_TYPE = license_type.Value.ToString();
        LICENSE_TOKEN = new_license_token;

        // Only license_type "alpha_tester" gives PRO; every other type, including an empty one,
        // stays FREE.
        if(LICENSE_TYPE == "alpha_tester")
        {
            SCARECROW_LICENSE_LEVEL = "PRO";
        } else
        {
            SCARECROW_LICENSE_LEVEL = "FREE";
        }
        
        Trace.WriteLine($"Scarecrow license loaded. type:{LICENSE_TYPE}, " +
            $"                                      issued to: {LICENSE_ISSUED_TO}, " +
            $"                                      issued at: {issue_date}, " +
            $"                                      expires at: {token_expiry}", "info");
        Trace.WriteLine("Version of scarecrow running is now: "+SCARECROW_LICENSE_LEVEL, "info");
    }

    /// <summary>
    /// Besides the signature, the token's issuer and audience must equal the fixed strings below.
    /// ValidateLifetime rejects expired or not-yet-valid tokens. Failures come back as IsValid
    /// false rather than as exceptions.
    /// </summary>
    private async Task<bool> is_jwt_valid(string string_token)
    {
        ECDsa license_key = ECDsa.Create();
        license_key.ImportFromPem(license_public_key);

        var validationParameters = new TokenValidationParameters
        {

            ValidIssuer = "jwt-api.fieldguard.example",
            ValidAudience = "cyber_scarecrow_users",
            ValidateIssuerSigningKey = true,
            ValidateIssuer = true,
            ValidateLifetime = true,
            IssuerSigningKey = new ECDsaSecurityKey(license_key)
        };


        var handler = new JsonWebTokenHandler();
        var tokenValidationResult = await handler.ValidateTokenAsync(string_token, validationParameters);

        if (tokenValidationResult.IsValid)
        {
            Trace.WriteLine("License validation SUCCEDD", "info");
            return true;
        } else
        {
            Trace.WriteLine("License validation FAILED", "error");
            return false;
        }

    }
}

/// <summary>
/// net48 has no ECDsa.ImportFromPem: this imports a P-384 public key from its PEM text. The
/// SubjectPublicKeyInfo ends in the uncompressed point, X then Y, 48 bytes each.
/// </summary>
static class ecdsa_pem_import
{
    /// <summary>
    /// Lines are trimmed and any line starting with five dashes is dropped, so the indentation
    /// inside the embedded key string doesn't affect decoding.
    /// </summary>
    public static void ImportFromPem(this ECDsa key, string pem)
    {
        string base64 = string.Concat(pem.Split('\n')
            .Select(line => line.Trim())
            .Where(line => !line.StartsWith("-----")));
        byte[] key_info = Convert.FromBase64String(base64);

        key.ImportParameters(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP384,
            Q = new ECPoint
            {
                X = key_info.Skip(key_info.Length - 96).Take(48).ToArray(),
                Y = key_info.Skip(key_info.Length - 48).ToArray()
            }
        });
    }
}
