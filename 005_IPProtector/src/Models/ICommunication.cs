/*
 * Declares a request-response exchange: one Protocol message goes out and a Protocol reply comes
 * back.
 */
using IPProtectorCommon.Protocol;

namespace IPProtector.Models
{
	internal interface ICommunication
	{
		Protocol SendReciveMessage(Protocol message);
	}
}
