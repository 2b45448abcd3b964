/*
 * How a data column is displayed: text, number or percentage.
 */
namespace Talbevia.Core.Models;

public enum DataColumnDisplaySemantic
{
    Text = 0,
    Number = 1,
    Percentage = 2
}
