/*
 * Six tool groups, with Main as the zero default value.
 */
namespace Ralvaro
{
    public enum ToolGroup { Main, Card, EDonusum, Xml, Other, Hidden }
}
