// Stand-in for Azure.Core's Response<T> (namespace Azure), the result type of the Service Bus
// administration calls: only the value it carries.
namespace Azure
{
    public abstract class Response<T>
    {
        public abstract T Value { get; }

        public static implicit operator T(Response<T> response) => response.Value;
    }

    internal class ValueResponse<T> : Response<T>
    {
        public ValueResponse(T value)
        {
            Value = value;
        }

        public override T Value { get; }
    }
}
