/*
 * Declares one parameterless Close method for implementing types to supply.
 */
namespace Telvino.Update.UI.ViewModels
{
    public interface IClosable
    {
        void Close();
    }
}
