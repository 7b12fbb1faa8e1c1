/*
 * Reads one named section of an XML config file into a tree of Xml objects that mirrors its child
 * elements.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Prinolin.Library.Config {
    /// <summary>
    /// XML配置项
    /// </summary>
    public class Xml {
        /// <summary>
        /// 配置值
        /// </summary>
        public string Value { get; set; } = string.Empty;
        /// <summary>
        /// 服务器编码（存储根目录所属服务器）
        /// </summary>
        public string ServerCode { get; set; } = string.Empty;
        /// <summary>
        /// 子配置项
        /// </summary>
        public List<Xml> Children { get; set; } = new List<Xml>();
        /// <summary>
        /// 读取配置项，不存在时返回空配置
        /// </summary>
        /// <param name="name">配置名称</param>
        /// <param name="path">配置文件路径</param>
        /// <returns></returns>
        public static Xml GetConfig(string name, string path) {
            // Looks only among the root's direct children, so a deeper element with that name
            // counts as missing; XDocument.Load throws if the file is missing or is not
            // well-formed XML.
            XElement element = XDocument.Load(path).Root.Element(name);
            // A missing section gives empty Value and ServerCode and no Children, never null.
            return element == null ? new Xml() : ToXml(element);
        }
        /// <summary>
        /// 转换配置节点
        /// </summary>
        /// <param name="element">节点</param>
        /// <returns></returns>
        private static Xml ToXml(XElement element) {
            // Joins only this element's own text nodes, so for <A>x<B>y</B>z</A> Value is "xz"; a
            // missing ServerCode attribute becomes an empty string.
            return new Xml {
                Value = string.Concat(element.Nodes().OfType<XText>().Select(text => text.Value)).Trim(),
                ServerCode = (string)element.Attribute("ServerCode") ?? string.Empty,
                Children = element.Elements().Select(ToXml).ToList()
            };
        }
    }
}
