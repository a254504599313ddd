/*
 * Subclass of the Xamarin.Forms Entry that adds no members of its own.
 */
namespace XTokenPortable
{
  using Xamarin.Forms;

  public class AdvancedEntry : Entry
	{
	}
}
