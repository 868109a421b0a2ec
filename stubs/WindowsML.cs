// Stand-in for Windows ML (Windows.AI.MachineLearning), which only Windows has: just the members
// MatteWorker calls, handing the work to ONNX Runtime (NuGet Microsoft.ML.OnnxRuntime). The device
// kind is taken as given; the model always runs on the CPU.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace Windows.AI.MachineLearning
{
    public enum LearningModelDeviceKind { DirectXHighPerformance }

    public sealed class LearningModelDevice
    {
        public LearningModelDevice(LearningModelDeviceKind kind) { }
    }

    public sealed class TensorFeatureDescriptor
    {
        public string Name { get; internal set; }
    }

    public sealed class LearningModel : IDisposable
    {
        internal InferenceSession Session;

        public IReadOnlyList<TensorFeatureDescriptor> InputFeatures { get; private set; }

        public IReadOnlyList<TensorFeatureDescriptor> OutputFeatures { get; private set; }

        public static LearningModel LoadFromFilePath(string path)
        {
            var session = new InferenceSession(path);
            return new LearningModel
            {
                Session = session,
                InputFeatures = session.InputMetadata.Keys.Select(name => new TensorFeatureDescriptor { Name = name }).ToList(),
                OutputFeatures = session.OutputMetadata.Keys.Select(name => new TensorFeatureDescriptor { Name = name }).ToList()
            };
        }

        public void Dispose() { Session.Dispose(); }
    }

    public sealed class LearningModelSession : IDisposable
    {
        private readonly LearningModel model;

        /// <summary>
        /// The device argument is ignored here and Dispose below does nothing, so a session holds
        /// nothing of its own to release.
        /// </summary>
        public LearningModelSession(LearningModel model, LearningModelDevice device) { this.model = model; }

        /// <summary>
        /// The correlation id is dropped; in Windows ML the evaluation result carries it back as
        /// CorrelationId.
        /// </summary>
        public LearningModelEvaluationResult Evaluate(LearningModelBinding binding, string correlationId)
        {
            var inputs = binding.Bound.Select(b => NamedOnnxValue.CreateFromTensor(b.Key, new DenseTensor<float>(b.Value.Data, b.Value.Shape))).ToList();
            var result = new LearningModelEvaluationResult();
            using (var outputs = model.Session.Run(inputs))
                foreach (DisposableNamedOnnxValue output in outputs)
                {
                    Tensor<float> tensor = output.AsTensor<float>();
                    result.Outputs[output.Name] = new TensorFloat { Data = tensor.ToArray(), Shape = tensor.Dimensions.ToArray() };
                }
            return result;
        }

        public void Dispose() { }
    }

    public sealed class LearningModelBinding
    {
        internal readonly Dictionary<string, TensorFloat> Bound = new Dictionary<string, TensorFloat>();

        public LearningModelBinding(LearningModelSession session) { }

        /// <summary>
        /// Only TensorFloat values can be bound here, and any other value type throws
        /// InvalidCastException, while Windows ML also accepts other tensor and image types.
        /// </summary>
        public void Bind(string name, object value) { Bound[name] = (TensorFloat)value; }

        public void Clear() { Bound.Clear(); }
    }

    public sealed class LearningModelEvaluationResult
    {
        public readonly Dictionary<string, object> Outputs = new Dictionary<string, object>();
    }

    public sealed class TensorFloat : IDisposable
    {
        internal float[] Data;
        internal int[] Shape;

        public static TensorFloat CreateFromArray(long[] shape, float[] data)
        {
            return new TensorFloat { Data = data, Shape = Array.ConvertAll(shape, d => (int)d) };
        }

        public IReadOnlyList<float> GetAsVectorView() { return Data; }

        public void Dispose() { }
    }
}
