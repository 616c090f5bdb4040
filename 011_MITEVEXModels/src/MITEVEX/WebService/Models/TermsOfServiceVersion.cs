namespace MITEVEX.WebService.Models;

/// <summary>
/// One published version of the end user services agreement.
/// </summary>
public class TermsOfServiceVersion
{
    public int Id { get; set; }
    public string Version { get; set; }
}
