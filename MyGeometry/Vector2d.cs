namespace MyGeometry { public struct Vector2d { public double x, y; } }
