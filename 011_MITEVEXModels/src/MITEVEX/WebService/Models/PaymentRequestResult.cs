namespace MITEVEX.WebService.Models;

public class PaymentRequestResult
{
}
