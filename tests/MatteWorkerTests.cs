/*
 * Runs the built MatteWorker under Mono with frames of raw floats on stdin, each frame three
 * 320x320 planes, then checks the one float matte plane it writes back for each frame and its exit
 * code when the input stops partway through a frame.
 */
using System;
using System.Linq;
using Xunit;

public class MatteWorkerTests
{
    private const int Pixels = 320 * 320;

    [Fact]
    public void TurnsEachFrameIntoTheMatteThePlaceholderModelComputes()
    {
        // A fixed seed gives the same input on every run, and values fall in [-3, 3), so each mean
        // lands on the sloped part of the sigmoid.
        var random = new Random(1);
        float[] frames = Enumerable.Range(0, 2 * 3 * Pixels).Select(i => (float)(random.NextDouble() * 6 - 3)).ToArray();
        byte[] input = new byte[frames.Length * 4], output;
        Buffer.BlockCopy(frames, 0, input, 0, input.Length);

        Assert.Equal(0, Program.Run("MatteWorker/bin/MatteWorker.exe", "", input, out output));
        Assert.Equal(2 * Pixels * 4, output.Length);
        float[] mattes = new float[2 * Pixels];
        Buffer.BlockCopy(output, 0, mattes, 0, output.Length);
        // The placeholder graph: Sigmoid of the mean of R, G and B at each pixel.
        for (int frame = 0; frame < 2; frame++)
            for (int pixel = 0; pixel < Pixels; pixel += 997)
            {
                // Planes of one frame lie Pixels floats apart: for pixel 5 of frame 1, R is at
                // 307205, G at 409605 and B at 512005, and the matte is at 102405.
                int at = frame * 3 * Pixels + pixel;
                double mean = (frames[at] + frames[at + Pixels] + frames[at + 2 * Pixels]) / 3.0;
                Assert.Equal(1 / (1 + Math.Exp(-mean)), mattes[frame * Pixels + pixel], 1e-6);
            }
    }

    [Fact]
    public void InputEndingPartwayThroughAFrameExits2()
    {
        byte[] output;
        // One full frame is 1228800 bytes, and the 100 bytes after it are far short of a second
        // frame.
        Assert.Equal(2, Program.Run("MatteWorker/bin/MatteWorker.exe", "", new byte[3 * Pixels * 4 + 100], out output));
        // The whole first frame is still answered.
        Assert.Equal(Pixels * 4, output.Length);
    }
}
