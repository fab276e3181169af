namespace IPProtector.Scanner.Models
{
    /// <summary>
    /// The scanner's model; the checks themselves live in ScannerViewModel.
    /// </summary>
    class ScannerModel
    {
    }
}
