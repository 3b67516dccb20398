/// <summary>
/// 서버 저장 데이터 코어 2차
/// </summary>
public class UserData
{
    public string tableName;
    public UserData()
    {
    }
    public virtual UserData Create(string name)
    {
        // Stores the table name and returns this same instance, so construction and naming can be
        // chained.
        tableName = name;

        return this;
    }
    public virtual void SaveData(bool force = false, bool async = true)
    {
        // Status and content-lock listeners are notified before the object is queued for upload
        // with the force flag.
        StatusManager.NotifyUserDataSaved(this);
        ContentLockManager.NotifyUserDataChanged(tableName);
        Singleton<FirebaseUserDataManager>.Instance.Enqueue(this, force);
    }
    public virtual Param GetParam()
    {
        return new Param();
    }
    public virtual void RegistData()
    {
    }
}
