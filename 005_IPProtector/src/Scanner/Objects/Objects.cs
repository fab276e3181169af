/*
 * Declares the handler signature for scan property events: a sender plus any number of arguments.
 */
namespace IPProtector.Scanner.Objects
{
	internal delegate void ScanPropertyEventHandler(object sender, params object[] args);
}
