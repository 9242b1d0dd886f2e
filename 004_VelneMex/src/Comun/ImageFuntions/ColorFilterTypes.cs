/*
 * Three colour filter choices: Red, Green and Blue, valued zero, one and two.
 */
namespace VelneMex.Comun.ImageFuntions
{
    public enum ColorFilterTypes
    {
        Red,
        Green,
        Blue
    }
}
