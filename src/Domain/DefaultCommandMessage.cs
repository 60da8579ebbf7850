/*
 * A result envelope holding a success flag and any payload; Success wraps the data with IsSuccess
 * set to true.
 */
namespace Resource.Domain
{
    public class DefaultCommandMessage
    {
        public bool IsSuccess { get; set; }

        public object Data { get; set; }

        public static DefaultCommandMessage Success(object data)
        {
            return new DefaultCommandMessage { IsSuccess = true, Data = data };
        }
    }
}
