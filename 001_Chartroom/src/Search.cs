/*
 * Holds one search result: a page and its match rectangles.
 */
using System.Windows;

namespace Chartroom.App;

public sealed record SearchHit(int Page, IReadOnlyList<Rect> Rects);
