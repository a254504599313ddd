/*
 * Subclass of the Xamarin.Forms Button that adds no members of its own.
 */
namespace XTokenPortable
{
  using Xamarin.Forms;

  public class ButtonWithDisabledColors : Button
	{
	}
}
