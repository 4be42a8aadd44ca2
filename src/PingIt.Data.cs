/*
 * Enums for bindable ping keys and the kinds of ping target.
 */
namespace PingIt;

public enum PingKey {
    MiddleMouse, Mouse4, Mouse5, LeftAlt, E, Q, R, F, V
}

internal enum PingTarget {
    None, Valuable, Item, Cart, Enemy, Location, Cosmetic
}
