/*
 * Action labels for orders: none, cancel, clear or remove.
 */
namespace MITEVEX.ViewModels.ViewModels.Orders;

public enum OrderActionText
{
    None,
    Cancel,
    Clear,
    Remove
}
