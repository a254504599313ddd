/*
 * Declares a single Update operation for platform push configuration.
 */
namespace TokenLib
{
    public interface IPushConfig
    {
        void Update();
    }
}
