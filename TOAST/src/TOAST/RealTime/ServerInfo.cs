/*
 * Empty server-side info type in the real-time networking namespace.
 */
namespace TOAST.RealTime
{
	public class ServerInfo
	{
	}

}
