/*
 * Holds what was gathered about an update candidate: HTTP validators, file location and hash,
 * signature result and version metadata.
 */
using System;

namespace Ralvaro {
  public sealed class UpdateCheck {
    public string ETag, LastModified;     // conditional-request validators
    public string FilePath;               // the local file location
    public string Folder;                 // its folder
    public string Sha256;                 // hash of the local file
    public string SignatureStatus, SignatureSubject;  // signature verdict + signer
    public string Product, Company;       // version-resource metadata
    public string FinalUrl;
    public Version Current, New;
    /// <summary>
    /// True only when both versions are set and New is strictly greater, so 1.2.0 against 1.2.0
    /// gives false.
    /// </summary>
    public bool IsNewer { get { return New != null && Current != null && New > Current; } }
    public string SignatureText {
      get {
        // Two known status values get their own labels and any other status gets the third; a
        // non-empty subject is appended after a separator.
        string verdict = SignatureStatus == RalvaroRt.D("\u000C:40:") ? "İmza geçerli"
                       : SignatureStatus == RalvaroRt.D("\u00144,\n78286") ? RalvaroRt.D("Ū6\"8-Ů&}z79;?#59j\"%3/o5\")j")
                       : RalvaroRt.D("Ū6\"8~;3ł &<08694.ź");
        return string.IsNullOrEmpty(SignatureSubject) ? verdict : verdict + RalvaroRt.D("z⁏x") + SignatureSubject;
      }
    }
  }
}
