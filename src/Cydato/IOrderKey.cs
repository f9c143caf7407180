/*
 * Exposes a read-only integer key named OrderKey for any implementing type.
 */
namespace Cydato
{
	public interface IOrderKey
	{
		int OrderKey
		{
			get;
		}
	}
}
