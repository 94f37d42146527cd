// Stand-in for the HandyControl library (not served by the package registry): the code only
// creates an Empty so that the library is loaded before its windows open.
namespace HandyControl.Controls
{
    public class Empty
    {
    }
}
