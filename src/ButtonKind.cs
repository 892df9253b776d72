/*
 * Three button kinds, with Primary as the zero default value.
 */
namespace Ralvaro
{
    public enum ButtonKind { Primary, Secondary, Danger }
}
