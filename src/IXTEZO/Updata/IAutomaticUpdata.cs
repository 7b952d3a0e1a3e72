using System;
using System.Data.SqlClient;
using System.Collections.Generic;

namespace IXTEZO.Updata
{
    /// <summary>
    /// There are three phases: update, backup and reduction. Each is split into Before, main and
    /// After steps, and every step returns whether to go on. The Set methods pass in the current
    /// version entity, the chain of next versions, the target version string and the update files.
    /// </summary>
    public interface IAutomaticUpdata
    {
        /// <summary>
        /// 升级之前执行，执行成功后才会进行升级工作
        /// 返回升级能否继续进行
        /// </summary>
        /// <returns></returns>
        bool UpdateBefore();
        /// <summary>
        /// 升级执行
        /// 返回升级能否继续进行
        /// </summary>
        /// <returns></returns>
        bool Update();
        /// <summary>
        /// 升级之后执行
        /// 返回升级能否继续进行
        /// </summary>
        /// <returns></returns>
        bool UpdateAfter();
        /// <summary>
        /// 备份之前执行，执行成功后才会进行备份工作
        /// 返回备份能否继续进行
        /// </summary>
        /// <returns></returns>
        bool BackupBefore();
        /// <summary>
        /// 备份执行
        /// 返回备份能否继续进行
        /// </summary>
        /// <returns></returns>
        bool Backup();
        /// <summary>
        /// 备份之后执行
        /// 返回备份能否继续进行
        /// </summary>
        /// <returns></returns>
        bool BackupAfter();

        /// <summary>
        /// 还原之前执行，执行成功后才会进行还原工作
        /// 返回还原能否继续进行
        /// </summary>
        /// <returns></returns>
        bool ReductionBefore();
        /// <summary>
        /// 还原执行
        /// 返回还原能否继续进行
        /// </summary>
        /// <returns></returns>
        bool Reduction();
        /// <summary>
        /// 还原之后执行
        /// 返回还原能否继续进行
        /// </summary>
        /// <returns></returns>
        bool ReductionAfter();

        /// <summary>
        /// 设置程序当前升级版信息
        /// </summary>
        /// <param name="CurUpdata"></param>
        void SetCurUpdata(AutomaticUpdata.UpdataEntity CurUpdata);
        /// <summary>
        /// 设置升级的下一个版本时的连续升级更新程序
        /// </summary>
        /// <param name="NextVersion"></param>
        void SetNextVersions(List<AutomaticUpdata.UpdataEntity> NextVersion);
        /// <summary>
        /// 设置升级的版本号
        /// </summary>
        /// <param name="Version"></param>
        void SetVersion(string Version);   
        /// <summary>
        /// 设置自动升级过程中更新文件的传入
        /// </summary>
        /// <param name="UpdateFiles"></param>
        void SetUpdateFiles(Dictionary<string, string> UpdateFiles);
    }
}
