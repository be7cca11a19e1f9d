/*
 * Contract for asynchronously sending a text message to a phone number.
 */
using System.Threading.Tasks;

namespace Platform.Sms
{
    public interface ISmsService
    {
        Task SendMessage(string number, string message);
    }
}
