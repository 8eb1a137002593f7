namespace Acquisition_Agent.Wrappers.Shadewave
{
    /// <summary>
    /// Replies of the Shadewave web API. ErrorCode "1" is a failure (for images: none yet), "3"
    /// an ended session.
    /// </summary>
    public static class ShadewaveContracts
    {
        public class CreateSessionResponse
        {
            public string ErrorCode { get; set; }
            public SessionData Data { get; set; }
        }

        public class SessionData
        {
            public string Url { get; set; }
            public string Token { get; set; }
        }

        public class GetImagesResponse
        {
            public string ErrorCode { get; set; }
            public ImagesData Data { get; set; }
        }

        public class ImagesData
        {
            public ShadewaveImage[] ImageList { get; set; }
        }

        public class ShadewaveImage
        {
            public string Url { get; set; }
            public string CaseUrl { get; set; }
        }
    }
}
