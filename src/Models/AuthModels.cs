/*
 * Data shapes for the licensing login. LoginRequest is the payload sent; LoginResponse, with its
 * BrandingInfo, is a successful reply; ApiErrorResponse is an error reply. LoginResult wraps
 * either outcome, and SessionData keeps the session in memory.
 */
using Newtonsoft.Json;
using System;

namespace FenlaLor.Models
{
    public class BrandingInfo
    {
        [JsonProperty("displayName")] public string DisplayName { get; set; }
        [JsonProperty("primaryColor")] public string PrimaryColor { get; set; }
        [JsonProperty("secondaryColor")] public string SecondaryColor { get; set; }
        [JsonProperty("logoUrl")] public string LogoUrl { get; set; }
    }

    public class LoginRequest
    {
        [JsonProperty("enterpriseCode")] public string EnterpriseCode { get; set; }
        [JsonProperty("machineFingerprint")] public string MachineFingerprint { get; set; }
    }

    public class LoginResponse
    {
        [JsonProperty("token")] public string Token { get; set; }
        /// <summary>
        /// Not nullable: if the JSON omits it, it stays at DateTime.MinValue instead of failing.
        /// </summary>
        [JsonProperty("expiresAt")] public DateTime ExpiresAt { get; set; }
        [JsonProperty("enterpriseName")] public string EnterpriseName { get; set; }
        [JsonProperty("branding")] public BrandingInfo Branding { get; set; }
    }

    public class ApiErrorResponse
    {
        [JsonProperty("code")] public string Code { get; set; }
        [JsonProperty("message")] public string Message { get; set; }
    }

    // Résultat de LicensingClient.LoginAsync : succès avec la réponse, ou code et message d'erreur.
    public class LoginResult
    {
        /// <summary>
        /// When false, Response is meant to be empty and the error fields carry the outcome
        /// instead.
        /// </summary>
        public bool Success { get; set; }
        public LoginResponse Response { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        public int HttpStatus { get; set; }
    }

    // Données de session conservées côté client en mémoire.
    public class SessionData
    {
        public string Token { get; set; }
        public DateTime ExpiresAt { get; set; }
        public string EnterpriseName { get; set; }
        /// <summary>
        /// LoginResponse has no enterprise code, so this value has to come from elsewhere, not from
        /// the reply.
        /// </summary>
        public string EnterpriseCode { get; set; }
        public BrandingInfo Branding { get; set; }
    }
}
