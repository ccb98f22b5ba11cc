/*
 * Keeps one instance per registration type in a thread-safe dictionary. RegisterService<S> stores
 * the instance under typeof(S), the type argument and not its runtime type, and GetService<S>
 * looks up that same key, so an instance registered as a derived type is not found when asked for
 * by a base type.
 */
using System;
using System.Collections.Concurrent;

namespace Dalsanix.Core.DI;

/// <summary>
/// 依存性注入用コンテナ
/// </summary>
public class DIContainer<T>
{
    private readonly ConcurrentDictionary<Type, T> _services = new();
    
    /// <summary>
    /// サービスをコンテナに登録します。
    /// </summary>
    /// <typeparam name="S">登録するサービスの型。</typeparam>
    /// <param name="instance">登録するサービスのインスタンス。</param>
    public void RegisterService<S>(S instance)
        where S : T
    {
        // Assigning through the indexer replaces an earlier registration of the same S instead of
        // throwing.
        _services[typeof(S)] = instance;
    }

    /// <summary>
    /// サービスをコンテナから取得します。
    /// </summary>
    /// <typeparam name="S">取得するサービスの型（参照型）。</typeparam>
    /// <returns>指定した型のサービス。</returns>
    /// <exception cref="InvalidOperationException">
    /// 指定した型のサービスが登録されていない場合、またはインスタンス型が一致しない場合にスローされます。
    /// </exception>
    public S GetService<S>()
        where S : T
    {
        if (!_services.TryGetValue(typeof(S), out var instance))
            throw new InvalidOperationException($"Service not registered: {typeof(S).FullName}");

        if (instance is not S typedInstance)
        {
            // A null registered under S passes the key lookup but fails the type pattern, so it is
            // returned as null rather than raising the mismatch error.
            if (instance is null)
                return default!;

            throw new InvalidOperationException(
                $"Service type mismatch. Requested: {typeof(S).FullName}, Actual: {instance.GetType().FullName}");
        }

        return typedInstance;
    }
}
