namespace Bravebex.Contracts;

// Delivery state of one stored direct message.
public enum ChatDeliveryState
{
    /// <summary>
    /// Serialized by name or ordinal depending on JSON options; reordering shifts ordinals.
    /// </summary>
    Delivered,
    Pending,
    Failed,
}
