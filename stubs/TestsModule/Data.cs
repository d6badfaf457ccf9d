// Stand-in for the maker's tests module (TestsModule.Data): messages and operator questions
// that a running sequence sends to the program.
using System;
using TestsModule.Enums;

namespace TestsModule.Data
{
    public class TextMessage
    {
        public TextMessage(string content, TypeOfMessage typeOfMessage)
        {
            Content = content;
            TypeOfMessage = typeOfMessage;
        }

        public string Content { get; }
        public TypeOfMessage TypeOfMessage { get; }
    }

    public class UserFeedback
    {
        public UserFeedback(string messageToUser, TimeSpan maxWaitTime)
        {
            MessageToUser = messageToUser;
            MaxWaitTime = maxWaitTime;
        }

        public string MessageToUser { get; }
        public TimeSpan MaxWaitTime { get; }
    }
}
