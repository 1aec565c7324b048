-- Stand-in for the VirtualCenter database (VPX DB): the two tables the checker reads, with sample hosts.
-- Host passwords are encrypted with the stand-in VirtualCenter SSL key, stubs/vc/SSL/private.key.
-- vpxdb: a cluster (TYPE_ID 3) with esx-01, and standalone hosts under compute resources (TYPE_ID 2):
-- esx-02 (its agent reports errors), esx-03 (unreachable), esx-04 (its stored password is out of date).
-- vpxempty holds no host. User vpxdb reaches vpxdb only through the table owner prefix (DSN VPXOWNER).
DROP DATABASE IF EXISTS vpxdb;
CREATE DATABASE vpxdb;
USE vpxdb;
CREATE TABLE VPX_ENTITY (ID INT PRIMARY KEY, NAME VARCHAR(255), TYPE_ID INT, PARENT_ID INT);
CREATE TABLE VPX_HOST (ID INT PRIMARY KEY, DNS_NAME VARCHAR(255), IP_ADDRESS VARCHAR(64), USER_NAME VARCHAR(255),
   PASSWORD VARCHAR(1024), EXPECTED_SSL_THUMBPRINT VARCHAR(255), PRODUCT_FULLNAME VARCHAR(255), SOAP_PORT INT, AUTHD_PORT INT);
INSERT INTO VPX_ENTITY VALUES (1, 'Datacenter', 8, NULL), (2, 'Cluster-A', 3, 1),
   (3, 'esx-02.lab.local', 2, 1), (4, 'esx-03.lab.local', 2, 1), (5, 'esx-04.lab.local', 2, 1),
   (11, 'esx-01.lab.local', 1, 2), (12, 'esx-02.lab.local', 1, 3), (13, 'esx-03.lab.local', 1, 4), (14, 'esx-04.lab.local', 1, 5);
INSERT INTO VPX_HOST VALUES
   (11, 'esx-01.lab.local', '192.0.2.11', 'root', 'UB9VYmpC0Up00ngfGaNg9I5z+UPAJmlc5ZwOsgeb4aE3mLA2Lg/yUYFHZDVMs8sA6AexAEh+nxfJ4ZTFV1qRRdAhuM52UuG2/TbThZ0i/w6f6W3PnnPi0gRfsOZJE39klBX4+zw2s01sIXDbqP/NkGXfdATbEFWUGg7qVmUNbutbdi8BkrTgnQd4Y29iAyFMy0h3dsOwDewhVGArq//KNqmTCt7Bpg0+lqRIrNuPwXDv+raJzjr01cWTMRY6RxbXuJJ5HcN0TmrS8dZBOZDxq3DYoOop7buOt3R+DCdB5D6t+GVRwfm9/51taxEXThWXmNaahEgsMgaxnDkwKmUqIA==', '11:AA', 'ESX Server 3.5.0 build-100001', 443, 902),
   (12, 'esx-02.lab.local', '192.0.2.12', 'root', 'TS4PkFCVBNBJt7qIsIiErldvOc3d0JM9zEXr93zFvrcSO1YHKaaRrFJRiC4g2srJvy2uzhq/L6x3kFkFHzZVrse722qsMXJQ1zX1MklATu+KnIna2/zLquwoBYUMkOp5F31igcgTu5gqJVrn697ASm+Sp3wGWIEE+fF5PZYhEBV5ahk4QxIydqYlbRq2/NJgpwnYv3fQIdqajEyYf5YHN3ulXq2vwSnntlfJi2OUaLW8uVXDb9jd9gWBzCYZ8XAse/Ex2IVChTFVqHuFbgS0iQnLjCzu9bIy5f+/4IWlEgcnurx4NsA8E9yfby0XASRZjmbqQkeTeLB/NdTk0HUPEg==', '12:AA', 'ESX Server 3.0.2 build-100002', 443, 902),
   (13, 'esx-03.lab.local', '192.0.2.13', 'root', 'UB9VYmpC0Up00ngfGaNg9I5z+UPAJmlc5ZwOsgeb4aE3mLA2Lg/yUYFHZDVMs8sA6AexAEh+nxfJ4ZTFV1qRRdAhuM52UuG2/TbThZ0i/w6f6W3PnnPi0gRfsOZJE39klBX4+zw2s01sIXDbqP/NkGXfdATbEFWUGg7qVmUNbutbdi8BkrTgnQd4Y29iAyFMy0h3dsOwDewhVGArq//KNqmTCt7Bpg0+lqRIrNuPwXDv+raJzjr01cWTMRY6RxbXuJJ5HcN0TmrS8dZBOZDxq3DYoOop7buOt3R+DCdB5D6t+GVRwfm9/51taxEXThWXmNaahEgsMgaxnDkwKmUqIA==', '13:AA', 'ESX Server 3.5.0 build-100001', 443, 902),
   (14, 'esx-04.lab.local', '192.0.2.14', 'root', 'VOKHXA0QuONXKOJ38tW+2g+SWH0+ShffjnO8Qf31ej5G/6GzuY00vZD2/SjEK8UVgW4gOoGu/IOfEHacMWQhbAOJX3fCcmJnnFfYIYFyIHd+NPFoQfuTKg22Mg3ApK8VVV8r2ceib7wKbtBWMI33NfZQexvuIYv5RBs7w5URj3GQFyS7Aw1VKRZFNe4PoNMJMjbOVsb5W1ahDVi5ksdaxbnb0d5uviWNZs7cV24ga0hrQ62BCK621WqbDpr9ZoEM4X1bpTS+wgW4dV8EVqVi+tt0fIHzu7OPqOfBsvBQbvEEuq/DKQhCda4oC0WuLHxIl2yEZR1GuGby51tP5H+DDw==', '14:AA', NULL, 443, 902);

DROP DATABASE IF EXISTS vpxempty;
CREATE DATABASE vpxempty;
CREATE TABLE vpxempty.VPX_ENTITY LIKE vpxdb.VPX_ENTITY;
CREATE TABLE vpxempty.VPX_HOST LIKE vpxdb.VPX_HOST;

CREATE OR REPLACE USER vpxuser IDENTIFIED BY 'vpxpass';
GRANT SELECT ON vpxdb.* TO vpxuser;
GRANT SELECT ON vpxempty.* TO vpxuser;
CREATE OR REPLACE USER vpxdb IDENTIFIED BY 'ownerpass';
GRANT SELECT ON vpxdb.* TO vpxdb;
