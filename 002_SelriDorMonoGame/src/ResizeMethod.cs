/*
 * Declares a three-value enumeration: Stretch, Pillow and Fill.
 */
namespace SelriDor.MonoGame;

/// <summary>
/// Without explicit values these members are 0, 1 and 2 in declaration order, so reordering them
/// changes their integers.
/// </summary>
public enum ResizeMethod
{
    Stretch,
    Pillow,
    Fill,
}
