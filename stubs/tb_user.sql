-- Stand-in for the part of the editor's PostgreSQL database that this tool touches:
-- the database named in MainWindow's connection string and its table tb_user.
CREATE DATABASE simpleeditor;
\connect simpleeditor
CREATE TABLE tb_user (account text, passwd text);
INSERT INTO tb_user (account, passwd) VALUES
    ('admin', encode(sha256('changeme'), 'hex')),
    ('guest', encode(sha256('guest'), 'hex'));
