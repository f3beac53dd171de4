/*
 * Stores PDFs and their derived data inside the workbook as custom XML parts, so they are saved
 * with the file. Each record is one XML element in namespace Ns: its local name gives the kind
 * ("pdf", "ocr", "clips", "rotation", "manifest") and its id attribute gives the key. PDF bytes
 * are kept as base64 text and the other kinds as JSON. Items reads records by reparsing every part
 * in the namespace, and Write replaces a record by deleting it and then adding it again. Clip
 * anchors are hidden workbook-level names that FindClipAt maps back to a cell.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Linq;
using Newtonsoft.Json;
using Office = Microsoft.Office.Core;
using Excel = Microsoft.Office.Interop.Excel;

namespace FenlaLor.Fonctions.Pdf
{
    /// <summary>
    /// Bibliothèque de PDF du classeur actif : chaque PDF, son OCR, ses clips, la rotation de ses
    /// pages et le manifeste des dossiers sont des parties XML personnalisées du classeur
    /// (espace de noms <see cref="Ns"/>), donc enregistrés avec lui. Les ancres des clips sont des
    /// noms masqués de portée classeur.
    /// </summary>
    internal sealed class PdfEmbedService
    {
        /// <summary>
        /// Items and Delete select parts by this namespace, so a change here would leave parts
        /// saved in existing workbooks unreachable.
        /// </summary>
        public const string Ns = "urn:fenlalor:pdf-library";
        private const string AnchorPrefix = "FL_Clip_";
        private static readonly XNamespace X = Ns;

        private readonly Excel.Workbook _wb;

        public PdfEmbedService() : this(Globals.ThisAddIn.Application.ActiveWorkbook) { }

        public PdfEmbedService(Excel.Workbook workbook)
        {
            // ActiveWorkbook is null when no workbook is open, so construction fails at once
            // instead of on first use.
            _wb = workbook ?? throw new InvalidOperationException("Aucun classeur actif.");
        }

        // ---------- PDF ----------

        /// <summary>Embarque un PDF (un même contenu n'est stocké qu'une fois) et renvoie sa fiche.</summary>
        public EmbeddedPdfInfo EmbedPdf(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            string sha;
            // The key is the lowercase hex SHA-256 of the bytes (64 characters), so identical
            // content under another file name counts as a duplicate.
            using (var h = SHA256.Create()) sha = BitConverter.ToString(h.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            var existing = ListPdfs().FirstOrDefault(p => p.Sha256 == sha);
            // A duplicate returns the stored record, keeping its first file name and id.
            if (existing != null) return existing;

            // The "N" format gives 32 hex digits with no hyphens; this id keys the pdf, ocr, clips
            // and rotation parts of the same document.
            string id = Guid.NewGuid().ToString("N");
            var info = new EmbeddedPdfInfo { Id = id, FileName = Path.GetFileName(path), SizeBytes = bytes.Length, AddedUtc = DateTime.UtcNow, Sha256 = sha };
            // Base64 makes the part about 4/3 the file size. The "o" round-trip date is what
            // ListPdfs parses back with RoundtripKind to restore a UTC DateTime.
            Write("pdf", id, Convert.ToBase64String(bytes),
                new XAttribute("fileName", info.FileName),
                new XAttribute("size", info.SizeBytes),
                new XAttribute("addedUtc", info.AddedUtc.ToString("o", CultureInfo.InvariantCulture)),
                new XAttribute("sha256", sha));
            return info;
        }

        /// <summary>Les PDF du classeur, avec leur dossier et l'état de leur OCR.</summary>
        public List<EmbeddedPdfInfo> ListPdfs()
        {
            var manifest = GetManifest();
            // Write keeps a single ocr part per id, which ToDictionary needs because it throws on
            // duplicate keys.
            var ocr = Items("ocr").ToDictionary(e => (string)e.Attribute("id"), e => (string)e.Attribute("source"));
            return Items("pdf").Select(e =>
            {
                string id = (string)e.Attribute("id");
                return new EmbeddedPdfInfo
                {
                    Id = id,
                    FileName = (string)e.Attribute("fileName"),
                    SizeBytes = (long)e.Attribute("size"),
                    AddedUtc = DateTime.Parse((string)e.Attribute("addedUtc"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                    Sha256 = (string)e.Attribute("sha256"),
                    FolderPath = manifest.FolderOf(id),
                    HasExtraction = ocr.ContainsKey(id),
                    OcrSource = ocr.TryGetValue(id, out var src) ? src : null,
                };
            }).ToList();
        }

        public byte[] GetPdfBytes(string pdfId)
        {
            var e = Items("pdf", pdfId).FirstOrDefault();
            // Returns null for an unknown id.
            return e == null ? null : Convert.FromBase64String(e.Value);
        }

        /// <summary>Retire un PDF et tout ce qui s'y rattache (OCR, clips et leurs ancres, rotations, dossier).</summary>
        public void DeletePdf(string pdfId)
        {
            // Anchors go first because GetClips reads the clips part that the next line deletes.
            foreach (var clip in GetClips(pdfId)) DeleteClipAnchor(clip.Id);
            foreach (string kind in new[] { "pdf", "ocr", "clips", "rotation" }) Delete(kind, pdfId);
            var manifest = GetManifest();
            // The folder manifest is one shared part, so it is rewritten instead of deleted.
            manifest.Assign(pdfId, null);
            SaveManifest(manifest);
        }

        // ---------- OCR ----------

        public void SaveOcr(string pdfId, OcrDocument doc, string source)
            => Write("ocr", pdfId, JsonConvert.SerializeObject(doc), new XAttribute("source", source ?? string.Empty));

        /// <summary>OCR du PDF, boîtes des mots tournées selon la rotation enregistrée de chaque page ; null sans OCR.</summary>
        public OcrDocument GetOcr(string pdfId)
        {
            var e = Items("ocr", pdfId).FirstOrDefault();
            if (e == null) return null;
            // The stored OCR keeps the original orientation; rotations are applied to a fresh copy
            // on each read.
            var doc = JsonConvert.DeserializeObject<OcrDocument>(e.Value);
            var rotations = GetPageRotations(pdfId);
            // A JSON body of "null" gives a null doc, which is returned unchanged.
            foreach (var page in doc?.Pages ?? new List<OcrPage>())
                if (rotations.TryGetValue(page.Index, out int deg)) Rotate(page, deg);
            return doc;
        }

        /// <summary>Tourne la page dans le sens horaire (90, 180, 270) : polygones, largeur et hauteur.</summary>
        private static void Rotate(OcrPage page, int deg)
        {
            // Brings any angle into 0..359, for example -90 → 270 and 450 → 90.
            deg = ((deg % 360) + 360) % 360;
            if (deg == 0) return;
            // Both sizes are captured before any swap, so every point is turned against the
            // original page.
            float w = page.Width, h = page.Height;
            void Turn(float[] poly)
            {
                if (poly == null) return;
                // Polygons are flat x,y pairs, and a trailing odd value is left alone.
                for (int i = 0; i + 1 < poly.Length; i += 2)
                {
                    float x = poly[i], y = poly[i + 1];
                    // For example, at 90° on a 600×800 page, (100, 50) becomes (800−50, 100) =
                    // (750, 100) on a page that is now 800 wide. The else branch is the 270° case,
                    // where (100, 50) becomes (50, 500).
                    if (deg == 90) { poly[i] = h - y; poly[i + 1] = x; }
                    else if (deg == 180) { poly[i] = w - x; poly[i + 1] = h - y; }
                    else { poly[i] = y; poly[i + 1] = w - x; }
                }
            }
            foreach (var word in page.Words ?? new List<OcrWord>()) Turn(word.Polygon);
            foreach (var line in page.Lines ?? new List<OcrLine>()) Turn(line.Polygon);
            // Only quarter turns swap width and height.
            if (deg != 180) { page.Width = h; page.Height = w; }
        }

        // ---------- rotation des pages (numéro de page 1-based → degrés) ----------

        public Dictionary<int, int> GetPageRotations(string pdfId)
        {
            var e = Items("rotation", pdfId).FirstOrDefault();
            // With no rotation part, every page counts as unrotated.
            return e == null ? new Dictionary<int, int>() : JsonConvert.DeserializeObject<Dictionary<int, int>>(e.Value);
        }

        public void SetPageRotation(string pdfId, int pageNumber, int degrees)
        {
            var map = GetPageRotations(pdfId);
            // Same normalization as Rotate. The whole map is rewritten, so other pages keep their
            // angles.
            map[pageNumber] = ((degrees % 360) + 360) % 360;
            Write("rotation", pdfId, JsonConvert.SerializeObject(map));
        }

        // ---------- clips ----------

        public List<PdfClip> GetClips(string pdfId)
        {
            var e = Items("clips", pdfId).FirstOrDefault();
            // Both a missing part and a "null" body give an empty list.
            return (e == null ? null : JsonConvert.DeserializeObject<List<PdfClip>>(e.Value)) ?? new List<PdfClip>();
        }

        /// <summary>Remplace la liste des clips du PDF.</summary>
        public void SaveClips(string pdfId, List<PdfClip> clips)
            => Write("clips", pdfId, JsonConvert.SerializeObject(clips ?? new List<PdfClip>()));

        public void AddClip(string pdfId, PdfClip clip)
        {
            var clips = GetClips(pdfId);
            clips.Add(clip);
            SaveClips(pdfId, clips);
        }

        /// <summary>Ancre le clip à une cellule : nom masqué de portée classeur.</summary>
        public void SetClipAnchor(string sheetName, string cellAddress, string clipId)
        {
            // Apostrophes in the sheet name are doubled inside the quotes, so sheet Q1's with cell
            // B2 gives ='Q1''s'!B2.
            string refersTo = "='" + sheetName.Replace("'", "''") + "'!" + cellAddress;
            // The false argument creates the name hidden from the Name Manager.
            _wb.Names.Add(AnchorPrefix + clipId, refersTo, false);
        }

        public void DeleteClipAnchor(string clipId)
        {
            // Excel names are case-insensitive, so the comparison is too.
            foreach (Excel.Name n in _wb.Names)
                if (string.Equals(n.Name, AnchorPrefix + clipId, StringComparison.OrdinalIgnoreCase)) n.Delete();
        }

        /// <summary>Retire le clip de la liste du PDF, et son ancre.</summary>
        public void DeleteClip(string pdfId, string clipId)
        {
            var clips = GetClips(pdfId);
            // The list is rewritten only when a clip was removed, but the anchor is deleted in
            // every case.
            if (clips.RemoveAll(c => c.Id == clipId) > 0) SaveClips(pdfId, clips);
            DeleteClipAnchor(clipId);
        }

        /// <summary>Le clip ancré à la cellule : (id du PDF, id du clip), sinon (null, null).</summary>
        public (string PdfId, string ClipId) FindClipAt(Excel.Range cell)
        {
            foreach (Excel.Name n in _wb.Names)
            {
                if (!n.Name.StartsWith(AnchorPrefix, StringComparison.OrdinalIgnoreCase)) continue;
                Excel.Range target;
                // RefersToRange throws when the name no longer resolves to a range.
                try { target = n.RefersToRange; }
                catch { continue; } // ancre dont la cellule a été supprimée (#REF!)
                // Only the top-left cell and sheet name are compared.
                if (target.Worksheet.Name != cell.Worksheet.Name || target.Row != cell.Row || target.Column != cell.Column) continue;
                string clipId = n.Name.Substring(AnchorPrefix.Length);
                // Finds the clips part that lists this clip; the part's id is the owning PDF's id.
                // An anchor without a matching clip falls through to the next name.
                var part = Items("clips").FirstOrDefault(e => JsonConvert.DeserializeObject<List<PdfClip>>(e.Value).Any(c => c.Id == clipId));
                if (part != null) return ((string)part.Attribute("id"), clipId);
            }
            return (null, null);
        }

        // ---------- dossiers ----------

        public FichiersLiesManifest GetManifest()
        {
            // The manifest lives under the fixed id "library". PopulateObject fills a fresh
            // instance, so fields missing from the JSON keep their defaults.
            var e = Items("manifest", "library").FirstOrDefault();
            var m = new FichiersLiesManifest();
            if (e != null) JsonConvert.PopulateObject(e.Value, m);
            return m;
        }

        public void SaveManifest(FichiersLiesManifest manifest)
            => Write("manifest", "library", JsonConvert.SerializeObject(manifest));

        // ---------- parties XML ----------

        private IEnumerable<XElement> Items(string kind, string id = null)
        {
            // Every call reparses all parts in the namespace. Because the method yields,
            // FirstOrDefault stops at the first match.
            foreach (Office.CustomXMLPart part in _wb.CustomXMLParts.SelectByNamespace(Ns))
            {
                var e = XElement.Parse(part.XML);
                // A null id returns every part of the kind.
                if (e.Name.LocalName == kind && (id == null || (string)e.Attribute("id") == id)) yield return e;
            }
        }

        private void Delete(string kind, string id)
        {
            foreach (Office.CustomXMLPart part in _wb.CustomXMLParts.SelectByNamespace(Ns))
            {
                var e = XElement.Parse(part.XML);
                // Removes every matching part, so duplicates of a key are cleared together.
                if (e.Name.LocalName == kind && (string)e.Attribute("id") == id) part.Delete();
            }
        }

        /// <summary>Remplace la partie (kind, id) par un nouveau contenu.</summary>
        private void Write(string kind, string id, string content, params XAttribute[] attributes)
        {
            // Deleting first keeps one part per (kind, id), which the readers rely on.
            Delete(kind, id);
            // The content is added as a text node, so XElement escapes any markup in it.
            var e = new XElement(X + kind, new XAttribute("id", id), attributes, content);
            _wb.CustomXMLParts.Add(e.ToString(SaveOptions.DisableFormatting));
            // Marks the workbook as changed so the new parts are prompted for saving.
            _wb.Saved = false;
        }
    }
}
