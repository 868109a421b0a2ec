/*
 * Runs the ONNX model as a filter between standard input and standard output. Each frame is
 * 320×320×3 float32 values sent as raw bytes, evaluated once, and the model's first output
 * (320×320 floats) is written back as raw bytes. The loop continues until input ends, and the exit
 * code gives the reason it stopped.
 */
using System;
using System.IO;
using System.Linq;
using Windows.AI.MachineLearning;

class MatteWorker
{
    const int Pixels = 320 * 320;

    static int Main()
    {
        try
        {
            string model = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "lib", "u2netp.onnx"));
            using (LearningModel learningModel = LearningModel.LoadFromFilePath(model))
            using (LearningModelSession session = new LearningModelSession(learningModel, new LearningModelDevice(LearningModelDeviceKind.DirectXHighPerformance)))
            using (Stream stdin = Console.OpenStandardInput())
            using (Stream stdout = Console.OpenStandardOutput())
            {
                // 12 bytes per pixel is 3 channels of 4-byte floats. The same buffer is reused for
                // output, which fills only its first Pixels*4 bytes.
                byte[] rgb = new byte[Pixels * 12];
                float[] input = new float[Pixels * 3];
                LearningModelBinding binding = new LearningModelBinding(session);
                long[] shape = { 1, 3, 320, 320 };
                for (;;)
                {
                    int offset = 0;
                    while (offset < rgb.Length)
                    {
                        int read = stdin.Read(rgb, offset, rgb.Length - offset);
                        // End of input at a frame boundary exits with 0. End of input partway
                        // through a frame exits with 2.
                        if (read == 0) return offset == 0 ? 0 : 2;
                        offset += read;
                    }

                    // Copies the bytes unchanged into floats, using the machine's byte order.
                    Buffer.BlockCopy(rgb, 0, input, 0, rgb.Length);
                    using (TensorFloat tensor = TensorFloat.CreateFromArray(shape, input))
                    {
                        binding.Bind(learningModel.InputFeatures[0].Name, tensor);
                        var result = session.Evaluate(binding, "");
                        TensorFloat output = (TensorFloat)result.Outputs[learningModel.OutputFeatures[0].Name];
                        float[] values = output.GetAsVectorView().ToArray();
                        // Disposing the outputs and clearing the binding each frame lets the next
                        // frame bind a new tensor.
                        foreach (var item in result.Outputs) ((IDisposable)item.Value).Dispose();
                        binding.Clear();
                        // The output must hold exactly 102400 values, one per pixel.
                        if (values.Length != Pixels) return 3;
                        Buffer.BlockCopy(values, 0, rgb, 0, Pixels * 4);
                        stdout.Write(rgb, 0, Pixels * 4);
                        stdout.Flush();
                    }
                }
            }
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine(exception.GetType().Name + " " + exception.Message);
            return 1;
        }
    }
}
