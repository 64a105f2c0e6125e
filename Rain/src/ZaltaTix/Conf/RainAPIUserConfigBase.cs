using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using ZaltaTix.Report;

namespace ZaltaTix.Conf
{
    /// <summary>
    /// 针对电脑用户配置的 API 接口请求数据
    /// </summary>
    public abstract class RainAPIUserConfigBase: IRainAPI
    {
        /// <summary>
        /// Fixed when the instance is created; a subclass overrides this getter to send a different
        /// protocol version.
        /// </summary>
        public virtual string Version { get; } = "5.2";

        /// <summary>
        /// Read on every access, so a request serialized after a language switch carries the new
        /// culture, not the one current when the request was built.
        /// </summary>
        public virtual string Language => ResourcesManager.CurrentUsedCultureName;

        /// <summary>
        /// 请求时需要带有的用户特有标识
        /// </summary>
        public abstract long UserID { get; }
        /// <summary>
        /// 请求时需要带有的用户特有标识
        /// </summary>
        public abstract string Auth { get; }

        /// <summary>
        /// 请求携带的用户配置数据，为空时不序列化
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public RainUserConfig data { get; set; }

        /// <summary>
        /// 请求的方法名
        /// </summary>
        public string op { get; set; }
    }
}
