/*
 * Holds a TVA extraction outcome: a declaration on success, or an error code, message and HTTP
 * status, like LoginResult.
 */
using System.Net.Http;
using Newtonsoft.Json;
using FenlaLor.Models;

namespace FenlaLor.Services
{
    internal sealed class TvaExtractionResult
    {
        public bool Success { get; set; }
        public Fonctions.Tva.TvaDeclaration Declaration { get; set; } // présent si Success = true
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        public int HttpStatus { get; set; }
    }
}
