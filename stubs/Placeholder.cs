namespace Microsoft.Graphics.Canvas;
