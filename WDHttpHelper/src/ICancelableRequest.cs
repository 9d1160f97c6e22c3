/*
 * Lets a caller cancel a pending request without knowing its result type.
 */
namespace WDHttpHelper
{
    public interface ICancelableRequest
    {
        void CancelRequest();
    }
}
