namespace Prinolin.Library {
    /// <summary>
    /// 数据库服务查询
    /// </summary>
    public class Database {
        /// <summary>
        /// 数据库名称
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// SQL语句
        /// </summary>
        public string Information { get; set; }
        /// <summary>
        /// 创建查询
        /// </summary>
        /// <param name="database">数据库名称</param>
        /// <param name="information">SQL语句</param>
        /// <returns></returns>
        public static Database GetDatabase(string database, string information) {
            return new Database { Name = database, Information = information };
        }
        /// <summary>
        /// 提交数据库服务执行，Data为结果行
        /// </summary>
        /// <param name="url">数据库服务地址（/database/query）</param>
        /// <returns></returns>
        public Result Query(string url) {
            return Http.Post(url, new { Database = Name, Information = Information });
        }
    }
}
