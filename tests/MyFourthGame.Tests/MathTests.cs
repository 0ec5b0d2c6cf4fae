/*
 * Checks the edge rules of the engine's rectangles: a FloatRect that only shares an edge does not
 * intersect, and IntRect.Contains is half-open, taking the left and top edges but not the right
 * and bottom.
 */
using MyFourthGame.Engine.Math;
using Xunit;

namespace MyFourthGame.Tests;

public class MathTests
{
    [Fact]
    public void FloatRectsThatOnlyTouchDoNotIntersect()
    {
        var rect = new FloatRect(0f, 0f, 10f, 10f);

        Assert.False(rect.Intersects(new FloatRect(10f, 0f, 5f, 5f)));
        Assert.False(rect.Intersects(new FloatRect(0f, 10f, 5f, 5f)));
        Assert.True(rect.Intersects(new FloatRect(9.5f, 9.5f, 5f, 5f)));
        Assert.True(rect.Intersects(new FloatRect(2f, 2f, 1f, 1f)));
        Assert.Equal(10f, rect.Right);
        Assert.Equal(10f, rect.Bottom);
    }

    [Fact]
    public void IntRectContainsIsHalfOpen()
    {
        var button = new IntRect(10, 20, 30, 40);

        Assert.True(button.Contains(10, 20));
        Assert.True(button.Contains(39, 59));
        // With X = 10 and Width = 30, x = 40 is X + Width, the first column outside.
        Assert.False(button.Contains(40, 30));
        Assert.False(button.Contains(20, 60));
        Assert.False(button.Contains(9, 20));
    }
}
