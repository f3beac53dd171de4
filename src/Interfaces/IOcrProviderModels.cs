namespace FenlaLor.Interfaces
{
    /// <summary>Phase of the text-layer acquisition a progress report refers to.</summary>
    public enum OcrPhase { Embedding, Ocr }

    /// <summary>Outcome type of the one-line ending message of a processing run.</summary>
    public enum EndingKind { Success, Error, Warning, Info }
}
